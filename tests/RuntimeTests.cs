/*
 * Tests the runtime layer: Facebook init and event logging, tracking consent, HTTPS POST, and the
 * settings that switch logging on. Each test resets the engine host and redirects Console.Error
 * into a StringWriter, because most checks read the logged text; Dispose puts the original stream
 * back. Env sets environment variables that the code reads, Pump runs engine frames until a
 * condition holds, and the Facebook init walk is computed once and shared because initialization
 * persists for the process. R4 runs a local HttpListener on a free loopback port that echoes each
 * request back as JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Facebook.Unity;
using UnityEngine;
using Xunit;

namespace TowerDevil.Tests
{
    /// <summary>The runtime layer: FBHandler, Https, NativeAppInfo and AppRuntimes, through the stand-ins.</summary>
    public class RuntimeTests : IDisposable
    {
        /// <summary>
        /// PlayerPrefs key holding the saved tracking answer; tests write -1 before a request and
        /// wait for it to change.
        /// </summary>
        private const string AttKey = "LOCAL_ATT_STATUS";
        private readonly TextWriter stderr = Console.Error;
        private readonly StringWriter log = new StringWriter();

        public RuntimeTests()
        {
            // The reset comes first so each test starts from a fresh engine, and the error stream
            // is captured before any code under test logs.
            EngineHost.Reset();
            Console.SetError(log);
        }

        public void Dispose()
        {
            Console.SetError(stderr);
        }

        /// <summary>Sets an environment variable until disposed, then puts back what was there.</summary>
        private sealed class Env : IDisposable
        {
            private readonly string name, old;

            public Env(string name, string value)
            {
                this.name = name;
                // The previous value may be null; passing null back on dispose removes the
                // variable again.
                old = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, value);
            }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable(name, old);
            }
        }

        /// <summary>Runs engine frames until done, for at most ten seconds.</summary>
        private static void Pump(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // Fails the test instead of hanging when the condition never comes true within ten
                // seconds.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "Timed out waiting for the engine.");
                EngineHost.Frame();
                // The short sleep lets work on other threads, such as the HTTP listener, move
                // forward between frames.
                Thread.Sleep(1);
            }
        }

        private string TakeLog()
        {
            // Returns and clears the captured text, so the next check sees only lines logged after
            // this call.
            var text = log.ToString();
            log.GetStringBuilder().Clear();
            return text;
        }

        // FB.IsInitialized stays true for the rest of the process, so the walk from a failed init, through the tracking
        // prompt answered 3, to a working init runs once, in whichever Facebook test comes first; R1 and R3 check it.
        private sealed record InitWalk(string FailLog, bool InitializedAfterFail, int SavedAtt, string SuccessLog);

        /// <summary>
        /// Lazy evaluates WalkInit once, in whichever test first reads Value; later readers get the
        /// same recorded result.
        /// </summary>
        private static readonly Lazy<InitWalk> initWalk = new Lazy<InitWalk>(WalkInit);

        private static InitWalk WalkInit()
        {
            // The walk logs into its own writer, so its text is kept whichever test's log is
            // active, and the finally block restores the previous stream.
            var saved = Console.Error;
            var phase = new StringWriter();
            Console.SetError(phase);
            try
            {
                string failLog;
                bool initializedAfterFail;
                using (new Env("FACEBOOK_APP_ID", null))
                {
                    // An event is queued before Init with no app id set, so the failed init must
                    // discard it rather than send it later.
                    FBHandler.LogEvent("addtocart", "{\"value\":5,\"currency\":\"EUR\"}");
                    FBHandler.Init();
                    // Waits on the failure message rather than on FB.IsInitialized, which never
                    // becomes true on this path.
                    Pump(() => phase.ToString().Contains("initialization failed"));
                    failLog = phase.ToString();
                    initializedAfterFail = FB.IsInitialized;
                }

                phase.GetStringBuilder().Clear();
                // The current answer is kept and put back after Init; -1 marks it as unanswered
                // until RequestAtt saves something.
                var att = PlayerPrefs.GetInt(AttKey, 0);
                PlayerPrefs.SetInt(AttKey, -1);
                using (new Env("ATT_TRACKING_STATUS", "3"))
                {
                    FBHandler.RequestAtt();
                    Pump(() => PlayerPrefs.GetInt(AttKey, -1) != -1);
                }
                var savedAtt = PlayerPrefs.GetInt(AttKey, -1);
                // A truncated JSON body queued ahead of a valid purchase; only the purchase may
                // reach the log after Init.
                FBHandler.LogEvent("addtowishlist", "{\"value\":");
                FBHandler.LogEvent("purchased", "{\"value\":4.99,\"currency\":\"USD\"}");
                // Padded credentials check that Init trims them before passing them on.
                FBHandler.Init(" 1234 ", " token ");
                Pump(() => FB.IsInitialized);
                // The saved answer is restored only after Init, so Init reads the answer 3 saved
                // above.
                PlayerPrefs.SetInt(AttKey, att);
                return new InitWalk(failLog, initializedAfterFail, savedAtt, phase.ToString());
            }
            finally
            {
                Console.SetError(saved);
            }
        }

        [Fact]
        public void R1_InitFailsWithoutAppIdDroppingQueuedEvents_ThenSendsThemAfterInit()
        {
            var walk = initWalk.Value;

            Assert.False(walk.InitializedAfterFail);
            Assert.Contains("pending WebView events were discarded", walk.FailLog);
            Assert.DoesNotContain("fb_mobile_add_to_cart", walk.FailLog);

            // The trimmed credentials reach the native bridge, then FB.Init; the event queued before init goes out once,
            // though a malformed one queued ahead of it is dropped.
            Assert.Contains("Facebook credentials set for app id 1234 with a client token.", walk.SuccessLog);
            Assert.Contains("Facebook initialized with app id 1234 ", walk.SuccessLog);
            Assert.Contains("Facebook app activated", walk.SuccessLog);
            // Splitting on the name gives two parts exactly when it appears once, so the queued
            // purchase went out a single time.
            Assert.Equal(2, walk.SuccessLog.Split("fb_mobile_purchase").Length);
            Assert.Contains("Facebook event fb_mobile_purchase value 4.99 currency USD", walk.SuccessLog);
            Assert.DoesNotContain("fb_mobile_add_to_wishlist", walk.SuccessLog);
            Assert.DoesNotContain("fb_mobile_add_to_cart", walk.SuccessLog);
        }

        [Fact]
        public void R2_LogEventSendsEachNameWithValueAndCurrency()
        {
            // Reading the walk first makes sure Facebook is initialized, so events are logged
            // right away instead of queued.
            Assert.NotNull(initWalk.Value);
            TakeLog();

            // Known names map to their fb_mobile_ form, surrounding spaces are trimmed, unknown
            // names pass through unchanged, and an empty object logs value 0 with no currency.
            var cases = new[]
            {
                ("completeregistration", "{\"value\":1.5,\"currency\":\"USD\"}", "fb_mobile_complete_registration value 1.5 currency USD"),
                ("addtowishlist", "{\"value\":2,\"currency\":\"EUR\"}", "fb_mobile_add_to_wishlist value 2 currency EUR"),
                ("purchased", "{\"value\":3.25,\"currency\":\"JPY\"}", "fb_mobile_purchase value 3.25 currency JPY"),
                (" addtocart ", "{\"value\":4,\"currency\":\"GBP\"}", "fb_mobile_add_to_cart value 4 currency GBP"),
                ("level_up", "{\"value\":5,\"currency\":\"CAD\"}", "level_up value 5 currency CAD"),
                ("opened", "{}", "opened value 0"),
            };
            foreach (var (name, data, expected) in cases)
            {
                FBHandler.LogEvent(name, data);
                // The expected line ends with NewLine, so a shorter line such as "value 0" cannot
                // match a longer one by prefix.
                Assert.Contains("Facebook event " + expected + Environment.NewLine, TakeLog());
            }

            FBHandler.LogEvent("", "{\"value\":1}");
            FBHandler.LogEvent("   ", "{\"value\":1}");
            // Null and non-JSON data log no event line, as the DoesNotContain check below shows.
            FBHandler.LogEvent("opened", null);
            FBHandler.LogEvent("opened", "not json");
            var ignored = TakeLog();
            Assert.Contains("Ignored FB event with an empty event name.", ignored);
            Assert.DoesNotContain("Facebook event", ignored);
        }

        [Fact]
        public void R3_RequestAttSavesThePromptsAnswer_WhichSwitchesTrackingOnAtInit()
        {
            // Answered 3 (authorized): saved, and the following Init turns advertiser tracking and id collection on.
            var walk = initWalk.Value;
            Assert.Equal(3, walk.SavedAtt);
            Assert.Contains("advertiser tracking enabled", walk.SuccessLog);
            Assert.Contains("advertiser id collection enabled", walk.SuccessLog);

            // Unanswered: 0, not determined.
            var before = PlayerPrefs.GetInt(AttKey, 0);
            PlayerPrefs.SetInt(AttKey, -1);
            try
            {
                using (new Env("ATT_TRACKING_STATUS", null))
                {
                    FBHandler.RequestAtt();
                    Pump(() => PlayerPrefs.GetInt(AttKey, -1) != -1);
                }
                // With no status set in the environment the saved answer is 0.
                Assert.Equal(0, PlayerPrefs.GetInt(AttKey, -1));
            }
            finally
            {
                PlayerPrefs.SetInt(AttKey, before);
            }
        }

        private sealed class Answer
        {
            /// <summary>
            /// Property names match the anonymous object Serve writes, so the echoed JSON
            /// deserializes into this type.
            /// </summary>
            public string method { get; set; }
            public string contentType { get; set; }
            public string body { get; set; }
        }

        private static int FreePort()
        {
            // Binding port 0 lets the system pick an unused port; stopping the probe frees it for
            // the listener, or leaves it unused for the refused-connection case.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Answers /fail with 503, /text with a body that is no JSON, anything else with what it received.
        private static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once the listener is stopped, which ends this loop and the
                    // server thread.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var received = reader.ReadToEnd();
                var path = context.Request.Url.AbsolutePath;
                // Each request is echoed as its method, content type and body, except /text, which
                // returns a plain string.
                var reply = path == "/text" ? "not json" : Newtonsoft.Json.JsonConvert.SerializeObject(
                    new { method = context.Request.HttpMethod, contentType = context.Request.ContentType, body = received });
                context.Response.StatusCode = path == "/fail" ? 503 : 200;
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static T Post<T>(string url, string body, Action<string> onRequestError)
        {
            // Completion is awaited by pumping engine frames instead of blocking on the task.
            var awaiter = Https.POST<T>(url, body, onRequestError).GetAwaiter();
            Pump(() => awaiter.IsCompleted);
            return awaiter.GetResult();
        }

        [Fact]
        public void R4_PostParsesTheAnswer_AndReportsFailures()
        {
            // HttpListener prefixes must end with a slash, so paths are appended after it.
            var root = $"http://127.0.0.1:{FreePort()}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            // A background thread does not keep the test process alive if the server never
            // returns.
            var server = new Thread(() => Serve(listener)) { IsBackground = true };
            server.Start();
            var errors = new List<string>();

            // The non-ASCII name checks that the body reaches the server intact as UTF-8.
            var answer = Post<Answer>(root + "rank", "{\"name\":\"Zoë\"}", errors.Add);
            Assert.Equal("POST", answer.method);
            Assert.Equal("application/json", answer.contentType);
            Assert.Equal("{\"name\":\"Zoë\"}", answer.body);
            Assert.Empty(errors);

            // An answer that is no JSON is only logged.
            Assert.Null(Post<Answer>(root + "text", "{}", errors.Add));
            Assert.Empty(errors);

            // A 503 status returns null and reports one error through the callback.
            Assert.Null(Post<Answer>(root + "fail", "{}", errors.Add));
            Assert.Single(errors);

            // Nobody listens on a fresh free port: the connection is refused.
            Assert.Null(Post<Answer>($"http://127.0.0.1:{FreePort()}/rank", "{}", errors.Add));
            Assert.Equal(2, errors.Count);

            listener.Stop();
            // Stopping the listener makes GetContext throw, so the thread ends; Join waits at most
            // five seconds.
            server.Join(TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void R5_NativeAppInfoReadsSettings_AndAppRuntimesLogsOnlyWhileOn()
        {
            // Both variables start unset, and the Env blocks restore the earlier values even after
            // the direct changes inside.
            using (new Env("APPRUNTIMES_UNITY_LOG", null))
            using (new Env("APPRUNTIMES_TEST_USER_ID", null))
            {
                Assert.False(NativeAppInfo.GetEnableUnityLog());
                Assert.Equal(string.Empty, NativeAppInfo.GetTestUrl());
                AppRuntimes.Log("line while off");

                Environment.SetEnvironmentVariable("APPRUNTIMES_UNITY_LOG", "1");
                Environment.SetEnvironmentVariable("APPRUNTIMES_TEST_USER_ID", "https://test.example/u/42");
                Assert.True(NativeAppInfo.GetEnableUnityLog());
                Assert.Equal("https://test.example/u/42", NativeAppInfo.GetTestUrl());
                // A second read returns the same URL.
                Assert.Equal("https://test.example/u/42", NativeAppInfo.GetTestUrl());
                AppRuntimes.Log("line while on");

                // "0" turns logging off, so Log writes nothing once this value is set.
                Environment.SetEnvironmentVariable("APPRUNTIMES_UNITY_LOG", "0");
                Assert.False(NativeAppInfo.GetEnableUnityLog());
                AppRuntimes.Log("line switched off");
            }

            // Only the line logged while the setting was "1" reaches the captured error stream.
            var text = TakeLog();
            Assert.DoesNotContain("line while off", text);
            Assert.Contains("line while on", text);
            Assert.DoesNotContain("line switched off", text);
        }
    }
}
