/*
 * Speaks HTTP/1.1 by hand over a NetworkStream to an auth API under /api/v0/auth. Each Send*
 * method builds a raw request string and passes it to Send, which writes it and keeps reading
 * until the body reaches the Content-Length. A Check* method then tests the status line, splits
 * off the body and parses it as JSON. The methods share m_token: CheckGetToken or
 * CheckPostAuthenticate store it, and the validate, authenticate and invalidate requests send it
 * as a bearer header. m_stream must hold a connected stream before any Send* call, because Send
 * uses it without a null check.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace RMBrowseTool
{
    class BaseHttpReadWrite
    {
        /// <summary>
        /// The single connection used by Send for every write and read; it stays null until code
        /// outside this class's constructor assigns it.
        /// </summary>
        protected NetworkStream m_stream = null;

        protected const int HttpPortNumber = 80;
        protected const int HttpConnectTimeout = 1000;
        /// <summary>
        /// Milliseconds Send waits for each write and for each read; when a wait runs out, the call
        /// yields "".
        /// </summary>
        protected const int HttpCommandTimeout = 3000;
        /// <summary>
        /// Each read takes at most this many bytes, so a longer reply needs several passes of the
        /// read loop in Send.
        /// </summary>
        protected const int ReadBufferSize = 10240;
        protected readonly string m_host = "";
        protected string m_password = "";
        /// <summary>
        /// Empty until a token reply supplies "access-token"; later POSTs send it in their
        /// "authorization: bearer" header.
        /// </summary>
        protected string m_token = "";

        public BaseHttpReadWrite(string host, string password)
        {
            m_host = host;
            m_password = password;
        }

        #region get status

        protected bool SendGetStatus()
        {
            // Uses an absolute URI and sends no Host header; the blank line ends the headers, and
            // there is no body.
            string query = string.Format("GET http://{0}/api/v0/auth/status HTTP/1.1\r\n\r\n", m_host);
            string res = Send(query);
            // Send yields "" on a write or read timeout and when the server closes the connection
            // early.
            if (res == "")
            {
                return false;
            }

            return CheckGetStatus(res);
        }

        /// <summary>
        /// Succeeds on a 200 status line with a non-empty body that parses as JSON; the JSON's
        /// content is not inspected.
        /// </summary>
        protected virtual bool CheckGetStatus(string response)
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

            JsonParser ret = new JsonParser(body);
            if (ret.HasError)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region get token

        protected bool SendGetToken()
        {
            string query = string.Format("GET http://{0}/api/v0/auth/token HTTP/1.1\r\n", m_host);
            query += "Connection: keep-alive\r\n\r\n";

            string res = Send(query);
            if (res == "")
            {
                return false;
            }

            return CheckGetToken(res);
        }

        protected bool CheckGetToken(string response)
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

            JsonParser ret = new JsonParser(body);
            if (ret.HasError)
            {
                return false;
            }

            // If the key is absent, m_token keeps its earlier value, so a token left from a
            // previous call still passes the check below.
            if (ret.JsonDic.ContainsKey("access-token"))
            {
                m_token = ret.JsonDic["access-token"];
            }
            if(m_token == "")
            {
                return false;
            }

            return true;
        }

        #endregion

        #region auth(validate)

        protected bool SendPostValidate()
        {
            string body = GetValidateBody();

            string query = string.Format("POST http://{0}/api/v0/auth/validate HTTP/1.1\r\n", m_host);
            query += "Accept: application/json, text/plain\r\n";
            query += string.Format("authorization: bearer {0}\r\n", m_token);
            query += "Content-Type: application/json;charset=utf-8\r\n";
            // Uses the character count, which equals the byte count only while the body is ASCII,
            // as the hex hash and fixed keys here are.
            query += string.Format("Content-Length: {0}\r\n", body.Length);
            query += "Connection: keep-alive\r\n";
            query += "\r\n";
            query += body;
           
            string res = Send(query);
            if (res == "")
            {
                return false;
            }

            return CheckPostValidate(res);
        }

        protected string GetValidateBody()
        {
            string ret = "", strHash = "";
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // Hashes the UTF-8 bytes of the password with MD5 into 32 lowercase hex
                // characters; for example, a byte of 0x0A becomes "0a".
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(m_password));
                foreach (var item in hash)
                {
                    strHash += string.Format("{0:x2}", item);
                }

                ret = "{";
                // Produces a body of the form {"admin": "<hash>"}.
                ret += string.Format("\"admin\": \"{0}\"", strHash);
                ret += "}";
            }
            return ret;
        }

        protected virtual bool CheckPostValidate(string response)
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

            JsonParser ret = new JsonParser(body);
            if (ret.HasError)
            {
                return false;
            }

            if (!ret.JsonDic.ContainsKey("request"))
            {
                return false;
            }
            // Only the exact value "accepted" counts as success.
            if (ret.JsonDic["request"] != "accepted")
            {
                return false;
            }

            return true;
        }

        #endregion

        #region auth(auth)

        protected bool SendPostAuthenticate()
        {
            string body = GetAuthenticateBody();

            string query = string.Format("POST http://{0}/api/v0/auth/authenticate HTTP/1.1\r\n", m_host);
            query += "Accept: application/json, text/plain\r\n";
            query += string.Format("authorization: bearer {0}\r\n", m_token);
            query += "Content-Type: application/json;charset=utf-8\r\n";
            query += string.Format("Content-Length: {0}\r\n", body.Length);
            query += "Connection: keep-alive\r\n";
            query += "\r\n";
            query += body;

            string res = Send(query);
            if (res == "")
            {
                return false;
            }

            return CheckPostAuthenticate(res);
        }

        protected string GetAuthenticateBody()
        {
            string ret = "", strHash = "";
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(m_password));
                foreach (var item in hash)
                {
                    strHash += string.Format("{0:x2}", item);
                }

                ret = "{";
                // Produces {"user-id": "admin", "password": "<hash>"}, using the same MD5 hex as
                // GetValidateBody.
                ret += string.Format("\"user-id\": \"admin\", \"password\": \"{0}\"", strHash);
                ret += "}";
            }

            return ret;
        }

        protected bool CheckPostAuthenticate(string response)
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

            JsonParser ret = new JsonParser(body);
            if (ret.HasError)
            {
                return false;
            }

            // Unlike CheckGetToken, this returns true even when the reply has no "access-token",
            // and the old token stays in place.
            if (ret.JsonDic.ContainsKey("access-token"))
            {
                m_token = ret.JsonDic["access-token"];
            }

            return true;
        }

        #endregion

        #region auth(invalidate)

        protected bool SendPostInvalidate()
        {
            string body = GetInvalidateBody();

            string query = string.Format("POST http://{0}/api/v0/auth/token/invalidate HTTP/1.1\r\n", m_host);
            query += "Accept: application/json, text/plain\r\n";
            query += string.Format("authorization: bearer {0}\r\n", m_token);
            query += "Content-Type: application/json;charset=utf-8\r\n";
            query += string.Format("Content-Length: {0}\r\n", body.Length);
            query += "Connection: keep-alive\r\n";
            query += "\r\n";
            query += body;

            string res = Send(query);
            if (res == "")
            {
                return false;
            }

            // invalidateは200 OKじゃないのでチェックしない
            return true;
        }

        protected string GetInvalidateBody()
        {
            string ret = "{";
            // Sends the current token back with the status "invalid"; m_token itself is left
            // unchanged here.
            ret += string.Format("\"access-token\": \"{0}\", \"status\": \"invalid\"", m_token);
            ret += "}";

            return ret;
        }

        #endregion

        #region send/receive

        protected virtual string Send(string data)
        {
            Byte[] bodyData = Encoding.UTF8.GetBytes(data);
            // Blocks for up to HttpCommandTimeout; if the write has not finished by then, Send
            // gives up and returns "".
            if (m_stream.WriteAsync(bodyData, 0, bodyData.Length).Wait(HttpCommandTimeout) == false)
            {
                return "";
            }

            string response_data = "";
            bool receive_fin;
            do
            {
                // Each pass reads into a fresh buffer and decodes only the bytes that arrived.
                Byte[] response_Bytes = new Byte[ReadBufferSize];
                var t = m_stream.ReadAsync(response_Bytes, 0, response_Bytes.Length);
                // Every read gets its own timeout, so a reply that arrives in several chunks can
                // take longer overall than HttpCommandTimeout.
                if (t.Wait(HttpCommandTimeout) == false)
                {
                    return "";
                }

                int response_bytes = t.Result;
                // The server closed the connection before the whole reply arrived.
                if (response_bytes == 0)
                {
                    return "";
                }
                response_data += Encoding.UTF8.GetString(response_Bytes, 0, response_bytes);
                // Stops once the headers are in and the body holds at least Content-Length bytes,
                // or when CheckContentLength finds no usable length.
                receive_fin = CheckContentLength(response_data);

            } while (receive_fin == false);

            return response_data;
        }

        #endregion

        #region utility

        protected string SplitBody(string response)
        {
            // ヘッダとボディの区切り
            int body_index = response.IndexOf("\r\n\r\n");
            if (body_index == -1)
            {
                return "";
            }
            // Skips the four characters of the separator, so the body starts right after the blank
            // line.
            body_index += 4;// ヘッダとボディの区切りのサイズ"\r\n\r\n"

            // Returns everything after the separator, which is "" when the reply has headers but
            // no body.
            return response.Substring(body_index, response.Length - body_index);
        }

        protected int GetContentLength(string response)
        {
            // ヘッダとボディの区切り
            int body_index = response.IndexOf("\r\n\r\n");
            // Headers that have not fully arrived yet also give 0 here.
            if(body_index == -1)
            {
                return 0;
            }

            int ret = 0;
            var headers = response.Substring(0, body_index).Split(new string[] { "\r\n" }, StringSplitOptions.None);
            foreach(var header in headers)
            {
                // The match is case-sensitive, so a header written as "content-length:" is not
                // found and the result stays 0.
                if(header.StartsWith("Content-Length:"))
                {
                    int len_index = header.IndexOf(":");
                    // For "Content-Length: 57", the text after the colon is " 57", which trims to
                    // "57" and gives 57; if parsing fails, ret ends as 0.
                    int.TryParse(header.Substring(len_index + 1).TrimStart(new char[] { ' ' }), out ret);
                    break;
                }
            }

            return ret;
        }

        protected bool CheckContentLength(string response)
        {
            int length = GetContentLength(response);

            // Zero covers a missing header, incomplete headers and an unparsable value, and in
            // each case the read loop in Send ends.
            if (length == 0)
            {
                return true;
            }

            // Content-Length counts bytes, not characters.
            if (Encoding.UTF8.GetByteCount(SplitBody(response)) < length)
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
