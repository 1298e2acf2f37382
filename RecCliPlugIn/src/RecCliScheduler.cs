/*
 * Implements a magicAnime Scheduler that hands reservation work to a RecCli process over a local
 * TCP socket. Each operation builds a tab-separated, newline-terminated command, and
 * sendCommandToRecCli sends it as UTF-8 over a fresh connection to localhost on the port read from
 * RecCliPortNo.txt when the instance is created, then reads the reply until the server closes.
 * Query replies must start with "OK:", and getResultOrThrowException strips that prefix or throws
 * a Japanese message followed by the raw reply. Make and cancel instead require the exact reply
 * "OK". Ability advertises only making and cancelling, and changing a reservation throws.
 */
namespace RecCliPlugIn
{
    using magicAnime;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;

    public class RecCliScheduler : Scheduler
    {
        private const uint HeaderSize = 0x20;
        private bool isDebug;
        /// <summary>
        /// Read once per instance by the field initializer, so a missing RecCliPortNo.txt or
        /// non-numeric content makes constructing the scheduler itself throw.
        /// </summary>
        private int portNo = getPortNumber();

        private void debugLogging(string title)
        {
            this.debugLogging(title, null);
        }

        /// <summary>
        /// Does nothing unless isDebug is true; otherwise each step shows a modal message box that
        /// blocks the command until it is dismissed.
        /// </summary>
        private void debugLogging(string title, string message)
        {
            if (this.isDebug)
            {
                if (message == null)
                {
                    MessageBox.Show(title);
                }
                else
                {
                    MessageBox.Show(title + " : " + message);
                }
            }
        }

        /// <summary>
        /// The reply must be "OK:" plus a payload, and only the exact payload "true" counts as
        /// existing, so "OK:True" or "OK:yes" returns false rather than throwing.
        /// </summary>
        public override bool ExistReservation(string title, string uniqueID)
        {
            string result = "";
            try
            {
                string[] data = new string[] { title, uniqueID };
                result = this.sendCommandToRecCli("ExistReservation", data);
            }
            catch (Exception exception)
            {
                result = exception.Message;
            }
            string payload = this.getResultOrThrowException(result, "番組「" + title + "」の予約確認に失敗しました。");
            return (payload == "true");
        }

        /// <summary>
        /// The time is sent in a fixed "yyyy/MM/dd HH:mm:ss" format and both margins as decimal
        /// strings, in that field order after the command name.
        /// </summary>
        private bool ExistReservation(DateTime dateTime, int startMergin, int endMergin)
        {
            string result = "";
            try
            {
                string[] data = new string[] { dateTime.ToString("yyyy/MM/dd HH:mm:ss"), startMergin.ToString(), endMergin.ToString() };
                result = this.sendCommandToRecCli("ExistReservationOnTime", data);
            }
            catch (Exception exception)
            {
                result = exception.Message;
            }
            string payload = this.getResultOrThrowException(result, "指定時刻に予約が入っているかのチェックに失敗しました");
            return (payload == "true");
        }

        /// <summary>
        /// Builds the wire format: ("ExistReservation", {"A", "1"}) gives
        /// "ExistReservation\tA\t1\n", and an empty array gives just the command name and "\n". A
        /// tab or newline inside a value is not escaped, so it reaches the message as a separator.
        /// </summary>
        private string getMessageSendToRecCli(string commandName, string[] data)
        {
            string message = "";
            message = message + commandName;
            for (int i = 0; i < data.Length; i++)
            {
                message = message + "\t";
                message = message + data[i];
            }
            return (message + "\n");
        }

        public override void CancelReservation(string title, string uniqueID)
        {
            string result = "";
            try
            {
                string[] data = new string[] { title, uniqueID };
                result = this.sendCommandToRecCli("CancelReservation", data);
            }
            catch (Exception exception)
            {
                result = exception.Message;
            }
            // Cancelling is checked against the exact text "OK", not the "OK:" prefix used by
            // queries, so "OK:" or "OK\n" counts as failure.
            if (result != "OK")
            {
                throw new Exception("番組「" + title + "」の予約キャンセルに失敗しました\n" + result);
            }
        }

        /// <summary>
        /// Always throws; Ability omits the change flag accordingly.
        /// </summary>
        public override void ChangeReservation(string title, string uniqueID, DateTime newReservationDateTime, uint groupCode, Scheduler.Profile param)
        {
            throw new NotImplementedException("ChangeReservationは実装されていません。");
        }

        /// <summary>
        /// Nothing is buffered, because every command is sent immediately over its own connection.
        /// </summary>
        public override void Flush()
        {
        }

        public override List<string> GetStations()
        {
            List<string> list = new List<string>();
            string result = "";
            try
            {
                string[] data = new string[0];
                result = this.sendCommandToRecCli("GetStations", data);
            }
            catch (Exception exception)
            {
                result = exception.Message;
            }
            string payload = this.getResultOrThrowException(result, "RecCliへの登録されている全テレビ局名問い合わせに失敗しました");
            // "OK:NHK\tETV" gives the payload "NHK\tETV" and two stations, while a bare "OK:"
            // gives a list holding one empty string, not an empty list.
            string[] stations = payload.Split('\t');
            for (int i = 0; i < stations.Length; i++)
            {
                list.Add(stations[i]);
            }
            return list;
        }

        private static int getPortNumber()
        {
            // The path is relative to the current working directory and decoded as Shift_JIS.
            // int.Parse accepts leading and trailing whitespace, so a trailing newline in the file
            // is fine.
            System.IO.StreamReader reader = new System.IO.StreamReader("RecCliPortNo.txt", Encoding.GetEncoding("Shift_JIS"));
            string s = reader.ReadToEnd();
            reader.Close();
            return int.Parse(s);
        }

        private string getResultOrThrowException(string result, string errorMessage)
        {
            // "OK:true" returns "true"; any other start, such as "Exception : ..." from a failed
            // connection, throws errorMessage, a newline and the raw reply.
            string prefix = "OK:";
            if (!result.StartsWith(prefix))
            {
                throw new Exception(errorMessage + "\n" + result);
            }
            return result.Substring(prefix.Length, result.Length - prefix.Length);
        }

        private string getServerResponse(NetworkStream stream)
        {
            ArrayList list = new ArrayList();
            int item;
            do
            {
                // Collects bytes until the server closes the connection after its reply, so a
                // reply split across TCP segments is read whole. ReadByte blocks for each byte
                // and returns -1 at the close, which ends the loop and is not added.
                item = stream.ReadByte();
                if (item != -1)
                {
                    list.Add((byte) item);
                }
            }
            while (item != -1);
            this.debugLogging("get byte data");
            // The whole reply is decoded only after all bytes have arrived, so a multi-byte UTF-8
            // character split between reads still decodes correctly.
            byte[] bytes = new byte[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                bytes[i] = (byte) list[i];
            }
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        public override void MakeReservation(string title, string uniqueID, string tvStation, DateTime startDateTime, int minute, string descript, uint groupCode, Scheduler.Profile param)
        {
            // Durations below one minute are rejected before any connection is opened.
            if (minute < 1)
            {
                throw new Exception("パラメータエラー");
            }
            string result = "";
            try
            {
                // Field order is title, station, start, minutes, unique ID. The start time uses
                // the culture-dependent default DateTime.ToString() format, unlike the fixed
                // format used for the time check.
                string[] data = new string[] { title, tvStation, startDateTime.ToString(), minute.ToString(), uniqueID.ToString() };
                result = this.sendCommandToRecCli("MakeReservation", data);
            }
            catch (Exception exception)
            {
                result = exception.Message;
            }
            if (result != "OK")
            {
                throw new Exception("番組「" + title + "」の予約に失敗しました\n" + result);
            }
        }

        /// <summary>
        /// Opens a new connection per command and never throws. Network failures come back as a
        /// string starting with "Exception : ", so callers detect failure only by checking the
        /// reply text. If an exception occurs after connecting, the client is closed in the catch.
        /// </summary>
        private string sendCommandToRecCli(string commandName, string[] sendData)
        {
            string result = "";
            TcpClient client = null;
            try
            {
                this.debugLogging("sentCommandToServer called");
                client = new TcpClient("localhost", this.portNo);
                this.debugLogging("connected");
                string message = this.getMessageSendToRecCli(commandName, sendData);
                this.debugLogging("message", message);
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                NetworkStream stream = client.GetStream();
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
                this.debugLogging("finish", message);
                result = this.getServerResponse(stream);
                this.debugLogging("result", result);
                // Closed only after the server has closed its side, which is what ended the read
                // loop.
                client.Close();
            }
            catch (Exception exception)
            {
                if (client != null)
                {
                    client.Close();
                }
                this.debugLogging(exception.Message);
                // This prefix never matches "OK:" or "OK", so every connection or I/O failure
                // turns into the caller's own error message with this text appended.
                result = "Exception : " + exception.Message;
            }
            return result;
        }

        public override System.Type ProfilePageType
        {
            get
            {
                return typeof(RecCliProfilePage);
            }
        }

        public override System.Type ProfileType
        {
            get
            {
                return typeof(RecCliProfile);
            }
        }

        public override AbilityFlag Ability
        {
            get
            {
                // Make and Cancel only, matching the fact that ChangeReservation throws.
                return (AbilityFlag.Make | AbilityFlag.Cancel);
            }
        }

        public override string Extension
        {
            get
            {
                string result = "";
                try
                {
                    string[] data = new string[0];
                    result = this.sendCommandToRecCli("GetRecExtension", data);
                }
                catch (Exception exception)
                {
                    result = exception.Message;
                }
                string extension = this.getResultOrThrowException(result, "RecCliからの録画ファイル拡張子の問い合わせに失敗しました");
                // Each access queries RecCli again; a reply of "OK:ts" yields ".ts".
                return "." + extension;
            }
        }

        public override string Folder
        {
            get
            {
                string result = "";
                try
                {
                    string[] data = new string[0];
                    result = this.sendCommandToRecCli("GetRecFolder", data);
                }
                catch (Exception exception)
                {
                    result = exception.Message;
                }
                // Like Extension, each access opens a new connection and throws if the reply lacks
                // the "OK:" prefix.
                return this.getResultOrThrowException(result, "RecCliからの録画ファイル保存フォルダの問い合わせに失敗しました");
            }
        }

        public override string Name
        {
            get
            {
                return "RecCli";
            }
        }

        public override bool SubDirectory
        {
            get
            {
                // Reports that recordings are not stored in per-program subfolders.
                return false;
            }
        }

        private delegate void AsynchProc();

        /// <summary>
        /// Export and Import are empty, so this profile writes and reads no settings.
        /// </summary>
        public class RecCliProfile : Scheduler.Profile
        {
            public override void Export(XmlWriter xw)
            {
            }

            public override void Import(XmlReader xr)
            {
            }
        }
    }
}
