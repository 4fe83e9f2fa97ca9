/*
 * Uploads a firmware bundle to one device over HTTP and follows the update until the device
 * reports an end state. SendStart runs ProcSendFile on a lowest-priority thread. The caller then
 * polls IsFinished, IsUpdating, HasError and IsSkipped, whose flags only the worker writes. The
 * worker requests the status, gets a token, authenticates, posts the bundle and polls the update
 * state, then invalidates the token. It opens a new connection whenever the device closes the old
 * one or a poll throws. Progress goes to the UpdateStatusChanged callback while the device is
 * processing. A final Success, Skip or Failed follows once, through NotifyComplete.
 */
using System;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Linq;

namespace RMBrowseTool
{
    internal class HttpFileSender : BaseHttpReadWrite, IFileSender
    {
        private string m_firmName = "";
        private byte[] m_firmData = null;

        /// <summary>
        /// This is called on the worker thread, never the caller's. It receives Updating with a
        /// percentage during polling, then exactly one final status with progress 0.
        /// </summary>
        private UpdateStatusChanged m_updateStatusChanged = null;
        public delegate void UpdateStatusChanged(string ip, UpdateStatus status, int progress);
        private bool m_updating = false;
        private bool m_finished = false;

        public enum ResultType
        {
            None = 0,
            Error_Timeout = 1,
            Error_Command = 2,
            Completed = 3,
            Skip = 4
        }

        /// <summary>
        /// NotifyComplete maps Completed to Success and Skip to Skip. Every other value, including
        /// None, is reported as Failed.
        /// </summary>
        protected ResultType m_resultType = ResultType.None;

        private bool m_skipped = false;

        public HttpFileSender(string ipAddress, string password, byte[] firmData, string firmName, UpdateStatusChanged updateStatusChanged)
            :base(ipAddress, password)
        {
            m_firmData = firmData;
            m_firmName = firmName;
            m_updateStatusChanged = updateStatusChanged;
        }

        /// <summary>
        /// The method returns false right after starting the thread, whatever happens later. The
        /// outcome must be read from the callback or the polling methods.
        /// </summary>
        public bool SendStart()
        {
            Thread thread = new Thread(new ThreadStart(ProcSendFile));
            thread.Priority = ThreadPriority.Lowest;
            thread.Start();

            return false;
        }

        public bool IsFinished()
        {
            return m_finished;
        }

        public bool IsUpdating()
        {
            return m_updating;
        }

        /// <summary>
        /// Only the two error kinds count. None, Completed and Skip all give false.
        /// </summary>
        public bool HasError()
        {
            bool result = false;
            switch ( m_resultType )
            {
                case ResultType.Error_Timeout:
                case ResultType.Error_Command:
                    result = true;
                    break;
                default:
                    break;
            }

            return result;
        }

        /// <summary>
        /// This returns true until the worker sets m_finished, including before SendStart has been
        /// called.
        /// </summary>
        public bool IsSending()
        {
            if (m_finished)
            {
                return false;
            }

            return true;
        }

        private void ProcSendFile()
        {
            System.Console.WriteLine(m_host + " : HTTP Start");

            m_updating = true;
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                
                // Each early return here must notify on its own. The finally block still closes
                // the client, but the final NotifyComplete after it is skipped.
                if ( !client.ConnectAsync(m_host, HttpPortNumber).Wait(HttpConnectTimeout) )
                {
                    m_resultType = ResultType.Error_Timeout;
                    m_finished = true;
                    m_updating = false;
                    NotifyComplete();
                    return;
                }
                client.SendBufferSize = 104857600;  //100MB
                m_stream = client.GetStream();
                
                // A failed status request is recorded as a command error, not a timeout.
                bool result = SendGetStatus();
                if (!result)
                {
                    m_resultType = ResultType.Error_Command;
                    m_finished = true;
                    m_updating = false;
                    NotifyComplete();
                    return;
                }

                // Without a password the device cannot be logged in to, so the update fails.
                if ( m_password == "" )
                {
                    result = false;
                }

                // From here, each step runs only while all earlier ones succeeded. The first false
                // carries through and is turned into Error_Command after the polling block.
                if ( result )
                {
                    result = SendGetToken();
                }

                if ( result )
                {
                    result = SendPostAuthenticate();
                }

                if (result)
                {
                    result = SendPostSystemUpdate();
                }

                // Each pass returns a result, a continue flag and a reconnect flag. For example, a
                // "processing" reply with a "Connection: close" header gives (true, true, true).
                // The client is then replaced by a new connection and polled again. After a "no
                // action" reply the loop ends.
                if (result)
                {
                    bool continueCheck = false;
                    do
                    {
                        var response = SendGetSystemUpdate();
                        result = response.Item1;
                        continueCheck = response.Item2;

                        if ( response.Item3 )
                        {
                            System.Console.WriteLine("Close and Connect...");
                            
                            try
                            {
                                client.Close();
                            }
                            catch
                            {
                            }

                            client = new TcpClient();

                            // A failed reconnect ends the update as a timeout, even though the
                            // upload already happened.
                            if (!client.ConnectAsync(m_host, HttpPortNumber).Wait(HttpConnectTimeout))
                            {
                                m_resultType = ResultType.Error_Timeout;
                                m_finished = true;
                                m_updating = false;
                                NotifyComplete();
                                return;
                            }
                            client.SendBufferSize = 104857600;  //100MB
                            m_stream = client.GetStream();
                        }
                    } while (continueCheck);
                    
                }

                if (result)
                {
                    result = SendPostInvalidate();
                }

                // Completed or Skip set during polling is overwritten here if the token
                // invalidation fails.
                if (!result)
                {
                    m_resultType = ResultType.Error_Command;
                }
            }
            catch
            {
                m_resultType = ResultType.Error_Command;
            }
            finally
            {
                client.Close();
            }

            m_finished = true;
            m_updating = false;
            NotifyComplete();
        }

        /// <summary>
        /// Header and bundle go out as one concatenated buffer, so the bundle is held twice in
        /// memory while it exists. The whole reply must carry "request": "accepted".
        /// </summary>
        private bool SendPostSystemUpdate()
        {
            // The firmware name becomes part of the URL path, and Content-Length is the bundle's
            // byte count.
            string cmd = string.Format("POST http://{0}/api/v0/system/update/{1}/bundle HTTP/1.1\r\n", m_host, m_firmName);
            cmd += "Accept: */*\r\n";
            cmd += string.Format("authorization: bearer {0}\r\n", m_token);
            cmd += "Content-Type: application/octet-stream\r\n";
            cmd += string.Format("Content-Length: {0}\r\n", m_firmData.Length);
            cmd += "Connection: keep-alive\r\n";
            cmd += "Priority: u=0\r\n";
            cmd += "\r\n";

            byte[] command = Encoding.UTF8.GetBytes(cmd);
            // header & body
            command = Enumerable.Concat(command, m_firmData).ToArray();

            m_stream.Write(command, 0, command.Length);

            // Reading continues until the header terminator has arrived and the base class's
            // CheckContentLength accepts the text, or until Read returns 0 because the peer closed
            // the stream. Each chunk is decoded and appended.
            byte[] data = new byte[ReadBufferSize];
            string updateResponse = "";
            int read;
            do
            {
                read = m_stream.Read(data, 0, data.Length);
                updateResponse += Encoding.UTF8.GetString(data, 0, read);
            } while (read > 0 && (updateResponse.Contains("\r\n\r\n") == false || CheckContentLength(updateResponse) == false));

            return CheckPostSystemUpdate(updateResponse);
        }

        private bool CheckPostSystemUpdate(string response)
        {
            if (!response.StartsWith("HTTP/1.1 200 OK"))
            {
                return false;
            }

            string body = SplitBody(response);
            if (body == "")
            {
                return false;
            }

            JsonParser parser = new JsonParser(body);
            if (parser.HasError)
            {
                return false;
            }

            if (parser.JsonDic.ContainsKey("request"))
            {
                if (parser.JsonDic["request"] == "accepted")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This polls once per HttpCommandTimeout. An empty reply only causes a pause and another
        /// query, with no count. If Send throws, the method asks for a reconnect and keeps the
        /// result and continue flag from the last reply it parsed, which start as false. Because of
        /// that, an update already reported as processing goes on after the reconnect.
        /// </summary>
        private Tuple<bool, bool, bool> SendGetSystemUpdate()
        {
            bool result = false;
            bool continueCheck = false;
            bool refreshConnection = false;

            while (true)
            {
                string query = string.Format("GET http://{0}/api/v0/system/update HTTP/1.1\r\n", m_host);
                query += "Accept: application/json, text/plain, */*\r\n";
                query += string.Format("authorization: bearer {0}\r\n", m_token);
                query += "Connection: keep-alive\r\n";
                query += "\r\n";

                string received = "";
                try
                {
                    received = Send(query);
                    if ( received.Length == 0)
                    {
                        System.Console.WriteLine("Response is empty.");
                        System.Threading.Thread.Sleep(HttpCommandTimeout);
                        continue;
                    }
                }
                catch
                {
                    refreshConnection = true;
                    break;
                }

                // A reply that asks to close the connection ends this loop even while the update
                // is still processing, so the caller can reconnect.
                refreshConnection = HasConnectionClose(received);

                var r = CheckGetSystemUpdate(received);

                result = r.Item1;
                continueCheck = r.Item2;

                if (!continueCheck || refreshConnection)
                {
                    break;
                }

                System.Threading.Thread.Sleep(HttpCommandTimeout);
            }

            return new Tuple<bool, bool, bool>(result, continueCheck, refreshConnection);
        }

        /// <summary>
        /// A "processing" state with an integer progress gives (true, true) and reports it; for
        /// example, "update-progress" "42" sends Updating with 42. "no action" with is-completed 1
        /// gives (true, false) and sets Completed when is-reboot is 1, or Skip otherwise. Every
        /// other reply gives (false, false), which stops polling and leads to Error_Command.
        /// </summary>
        private Tuple<bool, bool> CheckGetSystemUpdate(string response)
        {
            if (!response.StartsWith("HTTP/1.1 200 OK"))
            {
                return new Tuple<bool, bool>(false, false);
            }

            string body = SplitBody(response);
            if (body == "")
            {
                return new Tuple<bool, bool>(false, false);
            }

            System.Console.WriteLine("Response(GET system/update):" + body);

            JsonParser parser = new JsonParser(body);
            if (parser.HasError)
            {
                return new Tuple<bool, bool>(false, false);
            }

            bool result = false;
            bool continueCheck = false;
            if (parser.JsonDic.ContainsKey("update-status"))
            {
                var value = parser.JsonDic["update-status"];
                if (value == "processing")
                {
                    if (parser.JsonDic.ContainsKey("update-progress"))
                    {
                        int progress = 0;
                        result = int.TryParse(parser.JsonDic["update-progress"], out progress);
                        if (result)
                        {
                            this.m_updateStatusChanged(m_host, UpdateStatus.Updating, progress);
                            continueCheck = true;
                        }
                    }
                }
                else if (value == "no action")
                {
                    JsonParser resultParser;
                    if (parser.JsonDic.ContainsKey("last-results"))
                    {
                        resultParser = new JsonParser(parser.JsonDic["last-results"]);

                        if (!resultParser.HasError)
                        {
                            int isCompleted = 0;
                            int isReboot = 0;

                            if (resultParser.JsonDic.ContainsKey("is-completed"))
                            {
                                // A missing or non-numeric value leaves 0, which counts as not
                                // completed or not rebooted.
                                int.TryParse(resultParser.JsonDic["is-completed"], out isCompleted);
                            }

                            if (resultParser.JsonDic.ContainsKey("is-reboot"))
                            {
                                int.TryParse(resultParser.JsonDic["is-reboot"], out isReboot);
                            }

                            if (isCompleted == 1)
                            {
                                if (isReboot == 1)
                                {
                                    m_resultType = ResultType.Completed;
                                }
                                else
                                {
                                    m_resultType = ResultType.Skip;
                                    m_skipped = true;
                                }
                                result = true;
                            }
                        }
                    }
                }
            }

            return new Tuple<bool, bool>(result, continueCheck);
        }

        /// <summary>
        /// Every line is checked, and the match is case-sensitive. "Connection: close" matches, but
        /// "Connection: Close" does not.
        /// </summary>
        private bool HasConnectionClose(string response)
        {
            bool result = false;
            var lines = response.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach( string line in lines)
            {
                if ( line.StartsWith("Connection:") && line.EndsWith("close"))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// This runs once per update, on every path that ends the worker, and sends progress 0 with
        /// the final status.
        /// </summary>
        private void NotifyComplete()
        {
            switch ( m_resultType )
            {
                case ResultType.Completed:
                    m_updateStatusChanged.Invoke(m_host, UpdateStatus.Success, 0);
                    break;
                case ResultType.Skip:
                    m_updateStatusChanged.Invoke(m_host, UpdateStatus.Skip, 0);
                    break;
                default:
                    m_updateStatusChanged.Invoke(m_host, UpdateStatus.Failed, 0);
                    break;

            }
        }

        public bool IsSkipped()
        {
            return m_skipped;
        }
    }
}
