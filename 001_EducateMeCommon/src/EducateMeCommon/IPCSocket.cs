using System;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace EducateMeCommon
{
    public class IPCSocket
    {
        public enum Direction { Sender, Reciever }
        public enum EncryptionLevel { None, StaticKey, AutoRollKey }
        UdpClient udp;

        int Port;
        IPEndPoint myself;
        bool reciever;
        /// <summary>
        /// A key of zero or less means no encryption. Under AutoRollKey the key is rewritten on
        /// every Encrypt call.
        /// </summary>
        MemoryGuardian.IntGuardian key = 0;
        MemoryGuardian.BoolGuardian autokey = false;

        public IPCSocket(int port, Direction direction, EncryptionLevel encrypt, int encryptionKey)
        {
            try
            {
                Port = port;
                myself = new IPEndPoint(IPAddress.Parse("127.0.0.1"),Port);
                reciever = direction == Direction.Reciever;
                if (reciever)
                {
                    // Binding here makes this the listening end; a second receiver on the same
                    // port fails in this constructor.
                    udp = new UdpClient(myself);
                }
                else
                {
                    udp = new UdpClient();
                }
                SetEncryptionType(encrypt, encryptionKey);
            }
            catch (Exception exp)
            {
                throw exp;
            }

        }
        public void Send(string txt)
        {
            if (reciever)
            {
                throw new NotSupportedException("This IPCSocket has been instantiated as a reciever, thus cannot perform send operations");
            }
            byte[] TxtBytes = Encoding.Unicode.GetBytes(txt);
            if (key > 0)//if encrypted
            {
                TxtBytes = Encrypt(TxtBytes);
            }
            udp.Send(TxtBytes, TxtBytes.Length, myself);
        }

        public string Recieve()
        {
            if (!reciever)
            {
                throw new NotSupportedException("This IPCSocket has been instantiated as a sender, thus cannot perform recieve operations");
            }
            // Available is checked first, so Recieve never blocks and returns null when nothing is
            // queued.
            if (udp != null && udp.Available > 0)
            {

                // Receive overwrites myself with the endpoint the datagram came from.
                byte[] RecvTxt = udp.Receive(ref myself);
                if (key > 0)//if encrypted
                {
                    RecvTxt = Encrypt(RecvTxt);
                }
                return Encoding.Unicode.GetString(RecvTxt);
            }
            return null;
        }

        /// <summary>
        /// XORs bts in place with bytes from Random seeded by key and returns the same array.
        /// Running it again with the same key restores the input, which is how Recieve decrypts.
        /// Under autokey the key is built from the current local date's digits, so both ends must
        /// derive it on the same date.
        /// </summary>
        byte[] Encrypt(byte[] bts)
        {
            if (autokey)
            {
                key = int.Parse(DateTime.Now.ToString("MMyyyyMMdd"));
            }
            Random rnd = new Random(key);
            byte[] ebytes = new byte[bts.Length];
            rnd.NextBytes(ebytes);

            for (int i = 0; i < bts.Length; i++)
            {
                bts[i] ^= ebytes[i];
            }
            return bts;
        }

        public void SetEncryptionType(EncryptionLevel encrypt, int encryptionKey)
        {
            if (encrypt == EncryptionLevel.None)
            {
                autokey = false;
                key = 0;
            }
            else if (encrypt == EncryptionLevel.StaticKey)
            {
                autokey = false;
                key = encryptionKey;
            }
            else if (encrypt == EncryptionLevel.AutoRollKey)
            {
                autokey = true;
                // Any positive value makes Send and Recieve encrypt; Encrypt replaces it with the
                // date-derived key before use.
                key = 1;
            }

        }
        public void Close()
        {
            if (udp != null)
            {
                udp.Close();
            }
        }
    }
}
