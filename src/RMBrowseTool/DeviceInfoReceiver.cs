/*
 * Queries one device over an SCP TCP connection to fill the fields that the YSDP broadcast reply
 * lacks: ID, label, firmware version and serial number. DeviceDetector creates one receiver for
 * each response, calls StartReceiveInfo, then reads HasError and the getters. If HasError is true,
 * it queues the response again and retries it. A getter for a field that was not received returns
 * an empty string.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace RMBrowseTool
{
    internal class DeviceInfoReceiver : SCPCommandSender
    {
        private const string CommandScpModeUtf8 = "scpmode encoding utf8\n";
        private const string CommandDeviceID = "devinfo deviceid\n";
        private const string CommandDeviceLabel = "devinfo devicename\n";
        private const string CommandFirmVersion = "devinfo version\n";
        private const string CommandSerialNo = "devinfo serialno\n";
        
        private bool m_error = false;
        private string m_receivedDeviceID = "";
        private string m_receivedDeviceLabel = "";
        private string m_receivedFirmVersion = "";
        private string m_receivedSerialNo = "";

        public DeviceInfoReceiver(IPAddress ipAddress)
            :base(ipAddress, null)
        {
        }

        /// <summary>
        /// Commands run in this fixed order. The UTF-8 mode request goes first so m_useUtf8 is
        /// already set when the devinfo commands are sent. An exception, such as a refused
        /// connection or a read timeout, ends the sequence and sets m_error.
        /// </summary>
        public void StartReceiveInfo()
        {
            // The client is created outside the try so that the finally block can close it after a
            // success, a failed reply or an exception.
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(m_ipAddress, PortNumber);
                
                NetworkStream ns = client.GetStream();
                ns.WriteTimeout = CommandTimeout;
                ns.ReadTimeout = CommandTimeout;

                ReceiveScpModeEncodingUtf8(ns);
                ReceiveDeviceID(ns);
                ReceiveDeviceLabel(ns);
                ReceiveFirmVersion(ns);
                ReceiveSerialNo(ns);
            }
            catch
            {
                m_error = true;
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// A reply that does not start with "OK" only leaves m_useUtf8 false. Unlike the devinfo
        /// commands, it does not set m_error, so the queries go on in the default encoding.
        /// </summary>
        private void ReceiveScpModeEncodingUtf8(NetworkStream ns)
        {
            string received = SendCommand(CommandScpModeUtf8, ns);
            if (!received.StartsWith("OK"))
            {
                return;
            }

            m_useUtf8 = true;
        }

        /// <summary>
        /// Each devinfo reply must start with "OK devinfo" and the item name. Otherwise m_error is
        /// set, but no exception is thrown, so the later commands still run and their fields can
        /// still be filled.
        /// </summary>
        private void ReceiveDeviceID(NetworkStream ns)
        {
            string received = SendCommand(CommandDeviceID, ns);
            if (received.StartsWith("OK devinfo deviceid"))
            {
                m_receivedDeviceID = GetDataString(received);
                return;
            }
            m_error = true;
        }
        private void ReceiveDeviceLabel(NetworkStream ns)
        {
            string received = SendCommand(CommandDeviceLabel, ns);
            if (received.StartsWith("OK devinfo devicename"))
            {
                m_receivedDeviceLabel = GetDataString(received);
                return;
            }
            m_error = true;
        }
        private void ReceiveFirmVersion(NetworkStream ns)
        {
            string received = SendCommand(CommandFirmVersion, ns);
            if (received.StartsWith("OK devinfo version"))
            {
                m_receivedFirmVersion = GetDataString(received);
                return;
            }
            m_error = true;
        }
        private void ReceiveSerialNo(NetworkStream ns)
        {
            string received = SendCommand(CommandSerialNo, ns);
            if (received.StartsWith("OK devinfo serialno"))
            {
                m_receivedSerialNo = GetDataString(received);
                return;
            }
            m_error = true;
        }

        public string GetDeviceID()
        {
            return m_receivedDeviceID;
        }
        public string GetDeviceLabel()
        {
            return m_receivedDeviceLabel;
        }
        public string GetFirmVersion()
        {
            return m_receivedFirmVersion;
        }
        public string GetSerialNo()
        {
            return m_receivedSerialNo;
        }

        /// <summary>
        /// This is true after a connection or stream exception, or after any devinfo reply with the
        /// wrong prefix, even if the other fields were received.
        /// </summary>
        public bool HasError()
        {
            return m_error;
        }
    }
}
