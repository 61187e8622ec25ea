/*
 * Mirrors a four-input, four-output remote I/O module over HTTP. Start launches a background
 * thread that, every 200 ms, reads the device's digital input and output values as JSON, caches
 * them in arrays and posts the requested output states back. GetDIn, GetDOut and SetDOut only
 * touch those arrays and never wait on the network. Stop clears the running flag and joins the
 * thread, which ends after its current cycle. GetStatus reports the connection flag and the last
 * cycle's message.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using DravaLix;
using System.Net;

namespace DravaLix.PkgHardware.ExternalDIO
{
    public class ExternalDIO_WISE4000 : ExternalDIO
    {
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string Identifier = "WISE-4000";              //Type of external I/O device.

        private const int DIN_COUNT = 4;
        private const int DOUT_COUNT = 4;
        private bool[] DInValues = new bool[DIN_COUNT];
        private bool[] DOutValues = new bool[DOUT_COUNT];
        /// <summary>
        /// Output states requested through SetDOut, which the polling thread posts each cycle.
        /// DOutValues holds what the device last reported, so GetDOut can lag behind a SetDOut call
        /// by up to one cycle.
        /// </summary>
        private bool[] DOutTargets = new bool[DOUT_COUNT];
        public string address;
        public string user;
        public string password;

        Thread thread;
        bool threadRunning;
        bool connected;
        /// <summary>
        /// Text describing the last poll cycle, shown by GetStatus; it is written by both the
        /// polling thread and Stop.
        /// </summary>
        string lastEx = "Idle";

        public ExternalDIO_WISE4000(int DOutOffset, int DInOffset, string address, string user, string password) : base(DOutOffset, DInOffset)
        {
            this.address  = address;
            this.user     = user;
            this.password = password;
        }

        public string GetStatus()
        {
            string stat = "";
            if (connected)
                stat = "Connected with " + address + Environment.NewLine + lastEx;
            else
                stat = "Not connected with " + address + Environment.NewLine + lastEx;

            return stat;
        }

        public override int DInCount { get { return DIN_COUNT; } }

        public override int DOutCount { get { return DOUT_COUNT; } }

        /// <summary>
        /// Caller indices are global, and subtracting DInOffset maps them to channels 0 to 3. For
        /// example, with DInOffset 8, index 10 reads channel 2, while 7 or 12 throws.
        /// </summary>
        public override bool GetDIn(int idx)
        {
            idx -= DInOffset;
            if (idx >= 0 && idx < DIN_COUNT)
                return DInValues[idx];
            else
                throw new ArgumentOutOfRangeException();
        }

        public override bool GetDOut(int idx)
        {
            idx -= DOutOffset;
            if (idx >= 0 && idx < DOUT_COUNT)
                return DOutValues[idx];
            else
                throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Only records the target; the device changes on the next poll cycle.
        /// </summary>
        public override void SetDOut(int idx, bool state)
        {
            idx -= DOutOffset;
            if (idx >= 0 && idx < DOUT_COUNT)
                DOutTargets[idx] = state;
            else
                throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Builds an HTTP Basic header value: "user:password" encoded as UTF-8, then Base64,
        /// prefixed with "Basic ".
        /// </summary>
        string GetAuthorizationBase64()
        {
            string auth = this.user + ":" + this.password;
                   auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(auth));

            return "Basic " + auth;
        }

        private void ClientThread()
        {
            using (HttpClient httpClient = new HttpClient())
            {
                log.Info(App.LoadString("ExtDIOWISE4kStarted", address));

                lastEx = "...trying to connect...";
                connected = false;

                // Set once on the client, so these headers go with every request in the loop.
                httpClient.DefaultRequestHeaders.Add("Authorization", GetAuthorizationBase64());
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

                while (threadRunning)
                {
                    try
                    {
                        //read values
                        Task<string> readTask = httpClient.GetStringAsync("http://" + address + "/di_value/slot_0");
                        // Both GETs are started before either result is awaited, so the two
                        // requests overlap.
                        Task<string> doTask = httpClient.GetStringAsync("http://" + address + "/do_value/slot_0");

                        // Waited for synchronously, so the thread lives until Stop and Join
                        // really waits for it.
                        string result = readTask.GetAwaiter().GetResult();
                        // ParseDIn swallows its own parse errors and keeps the previous values, so
                        // a malformed reply still lets the cycle count as connected.
                        ParseDIn(result);

                        result = doTask.GetAwaiter().GetResult();
                        ParseDOut(result);

                        //write values
                        SendDOut(httpClient);

                        // Reached only when both reads succeed; HttpRequestException and
                        // TaskCanceledException from SendDOut are swallowed there and do not clear
                        // this flag.
                        connected = true;
                        lastEx = "Running";
                    }
                    catch (Exception ex)
                    {
                        //ignore all errors
                        connected = false;
                        // Any other failure in the cycle marks the device as disconnected and
                        // keeps the message for GetStatus; the loop retries after the sleep.
                        lastEx = "Failed: " + ex.Message;
                    }

                    // Fixed pause between cycles. Together with any in-flight request, it bounds
                    // how long Stop's Join waits.
                    Thread.Sleep(200);
                }
            }

            connected = false;
            log.Info(App.LoadString("ExtDIOWISE4kStopped", address));

            threadRunning = false;
        }

        private void ParseDIn(string message)
        {
            try
            {
                // Expects a "DIVal" array with at least four entries, each holding a numeric
                // "Val", where 1 means on. If an entry throws, that channel and the later ones
                // keep their previous values.
                dynamic json = Newtonsoft.Json.Linq.JObject.Parse(message);

                DInValues[0] = json["DIVal"][0].Val == 1;
                DInValues[1] = json["DIVal"][1].Val == 1;
                DInValues[2] = json["DIVal"][2].Val == 1;
                DInValues[3] = json["DIVal"][3].Val == 1;
            }
            catch (Exception)
            {
                //ignore messages from DIO device
            }
        }

        private void ParseDOut(string message)
        {
            try
            {
                dynamic json = Newtonsoft.Json.Linq.JObject.Parse(message);

                DOutValues[0] = json["DOVal"][0].Val == 1;
                DOutValues[1] = json["DOVal"][1].Val == 1;
                DOutValues[2] = json["DOVal"][2].Val == 1;
                DOutValues[3] = json["DOVal"][3].Val == 1;
            }
            catch (Exception)
            {
                //ignore messages from DIO device
            }
        }

        private void SendDOut(HttpClient client)
        {
            try
            {
                // The body lists all four channels from DOutTargets. For example, targets true,
                // false, false, true give Vals 1, 0, 0, 1.
                string word = "{\"DOVal\":[" + 
                              "{\"Ch\":0,\"Val\":" + (DOutTargets[0] ? "1" : "0") + "}," +
                              "{\"Ch\":1,\"Val\":" + (DOutTargets[1] ? "1" : "0") + "}," +
                              "{\"Ch\":2,\"Val\":" + (DOutTargets[2] ? "1" : "0") + "}," +
                              "{\"Ch\":3,\"Val\":" + (DOutTargets[3] ? "1" : "0") + "}" +
                              "]}";

                using (ByteArrayContent content = new ByteArrayContent(Encoding.ASCII.GetBytes(word)))
            	{
                    // Blocks until the device answers. Exceptions other than the two caught below
                    // propagate to the loop's handler in ClientThread.
                    HttpResponseMessage response = client.PostAsync("http://" + address + "/do_value/slot_0", content).GetAwaiter().GetResult();
                }
            }
            catch (HttpRequestException)
            {
            }
            catch (TaskCanceledException)
            {
            }
        }

        public override void Start()
        {
            // A second Start while the thread is running does nothing.
            if (!threadRunning)
            {
                log.Info(App.LoadString("ExtDIOWISE4kStarting", address));

                threadRunning = true;
                thread = new Thread(ClientThread);
                thread.Name = "WISE4000";
                thread.Start();
            }
        }

        public override void Stop()
        {
            if (threadRunning)
            {
                log.Info(App.LoadString("ExtDIOWISE4kStopping", address));
                lastEx = "...disconnecting...";

                // The thread sees the cleared flag at its next loop check, and Join waits for it
                // to dispose the client and log that it stopped.
                threadRunning = false;
                thread.Join();
            }
        }
    }
}
