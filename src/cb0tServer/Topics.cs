/*
 * Tracks one topic per virtual room in a static list, plus a separate main_topic string for room
 * 0, and saves them to data/topics.xml as a room number and Base64 UTF-8 text per entry. AddTopic
 * and RemoveTopic change the list and rewrite the file through SaveTopics, which holds a static
 * Mutex while writing. GetTopic returns a non-zero room's own topic when one exists and otherwise
 * the main topic, wrapped in a time template when the clock setting is on. The SetVirtualTopic
 * overloads send a topic packet to one user, one room or everyone without storing anything.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;
using sb0t_winGUI;

namespace cb0tServer
{
    class Topics
    {
        static Mutex mutex = new Mutex();
        static List<TopicItem> topic_items = new List<TopicItem>();
        static string main_topic = "welcome to my room";
        /// <summary>
        /// Formats the local time on a 12-hour clock: 0:05 gives "12:05 AM", 12:30 gives "12:30 PM"
        /// and 13:07 gives "1:07 PM".
        /// </summary>
        static string Time()
        {
            DateTime t= DateTime.Now;
int h = t.Hour;
int m = t.Minute;
            string ap = "AM";
            if (h >= 12) ap = "PM";
            if (h > 12) h -= 12;
            if (h == 0) h += 12;
            return h + ":" + (m < 10 ? "0" + m : m.ToString()) + " " + ap;
            
        }
        /// <summary>
        /// Room 0 also updates main_topic. The first entry for the caller's room is overwritten;
        /// otherwise a new entry is appended. The file is saved in both cases.
        /// </summary>
        public static void AddTopic(UserObject userobj, string topic)
        {
            if (userobj.vroom == 0)
                main_topic = topic;
            foreach (TopicItem item in topic_items)
            {
                if (userobj.vroom == item.vroom)
                {
                    item.topic = topic;
                    SaveTopics();
                    return;
                }
            }
            TopicItem new_item = new TopicItem();
            new_item.vroom = userobj.vroom;
            new_item.topic = topic;
            topic_items.Add(new_item);
            SaveTopics();
        }
        /// <summary>
        /// Deletes entries for the caller's room and saves after each deletion. main_topic is not
        /// reset, so clearing room 0 leaves the old main topic in memory until the next LoadTopics.
        /// </summary>
        public static void RemoveTopic(UserObject userobj)
        {
            for (int i = 0; i < topic_items.Count; i++)
            {
                if (userobj.vroom == topic_items[i].vroom)
                {
                    topic_items.RemoveAt(i);
                    SaveTopics();
                }
            }
        }
        public static string GetTopic(UserObject userobj)
        {
            // Room 0 skips the list and falls through to main_topic.
            if (userobj.vroom > 0)
            {
                foreach (TopicItem item in topic_items)
                {
                    if (userobj.vroom == item.vroom)
                        return (item.topic);
                }
            }

            // In the clock path, "+c" in template 99 is replaced by Time() and "+t" by main_topic.
            // This also applies to non-zero rooms that have no entry of their own.
            if (Settings.clock)
            {
                return StringTemplate.GetString(99).Replace("+c", Time()).Replace("+t", main_topic);
               
            }


            return main_topic;
        }
        public static string GetMainTopic()
        {
            return main_topic;
        }
		/// <summary>
		/// Drops one character at a time from the end until the UTF-8 size is at most 180 bytes. A
		/// 200-character ASCII topic ends at 180 characters; multi-byte characters shorten it by
		/// fewer characters.
		/// </summary>
		public static string GetUDPTopic()
		{
			string r=main_topic;
			while(Encoding.UTF8.GetByteCount(r) > 180)
				r=r.Substring(0,r.Length-1);
			return r;
		}
		public static string GetMainTopic(bool no_prefix)
		{

		        return main_topic;
		}
        /// <summary>
        /// Sends the packet only to this user; stored topics are unchanged.
        /// </summary>
        public static void SetVirtualTopic(UserObject userobj, string text)
        {
            userobj.SendOutboundPacket
                (ServerOutboundPackets.TopicFirstPacket(text));
        }
        public static void SetVirtualTopic(ushort vroom, string text)
        {
            UserPool.Broadcast(vroom, ServerOutboundPackets.TopicFirstPacket(text));
        }
        public static void SetVirtualTopic(string text)
        {
            UserPool.Broadcast(ServerOutboundPackets.TopicFirstPacket(text));
        }

        /// <summary>
        /// Resets to the default topic and an empty list before reading, and stops there if the
        /// file is absent. main_topic is restored from the entry whose room is 0. Any exception
        /// stops the load but keeps the entries read so far.
        /// </summary>
        public static void LoadTopics()
        {
            topic_items.Clear();
            main_topic = "welcome to my room";
            if (!File.Exists(RunOnceFileUpdater.sbotpath + "data/topics.xml"))
                return;

            FileStream fs = null;
            try
            {
                fs = new
                    FileStream(RunOnceFileUpdater.sbotpath + "data/topics.xml", FileMode.Open);
                XmlReader ioreader = XmlReader.Create(new StreamReader(fs));
                ioreader.MoveToContent();
                ioreader.ReadSubtree().ReadToFollowing("topics");

                while (ioreader.ReadToFollowing("topic"))
                {
                    TopicItem item = new TopicItem();
                    ioreader.ReadSubtree().ReadToFollowing("vroom");
                    // A value that is not a number, or is outside the ushort range, throws and is
                    // caught below.
                    item.vroom = ushort.Parse(ioreader.ReadElementContentAsString());
                    ioreader.ReadToFollowing("text");
                    item.topic = Encoding.UTF8.GetString(Convert.FromBase64String
                        (ioreader.ReadElementContentAsString()));
                    topic_items.Add(item);
                    if (item.vroom == 0) main_topic = item.topic;
                }
               
                ioreader.Close();
                fs.Flush();
                fs.Close();

            }
            catch { if (fs != null) fs.Close(); }
        }
        /// <summary>
        /// Holds the static mutex for the whole rewrite so two saves cannot write the file at once.
        /// The release sits after the catch, so it still runs when a write fails.
        /// </summary>
        static void SaveTopics()
        {
            mutex.WaitOne();
            XmlWriter textWriter = null;
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                textWriter = XmlWriter.Create(RunOnceFileUpdater.sbotpath + "data/topics.xml", settings);
                textWriter.WriteStartDocument();
                textWriter.WriteStartElement("topics");

                foreach (TopicItem item in topic_items)
                {
                    textWriter.WriteStartElement("topic");
                    textWriter.WriteElementString("vroom", item.vroom.ToString());
                    textWriter.WriteElementString
                        ("text", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.topic)));
                    textWriter.WriteEndElement();
                }

                textWriter.WriteEndElement();
                textWriter.WriteEndDocument();
                textWriter.Flush();
                textWriter.Close();
            }
            catch
            {
                try { if (textWriter != null) textWriter.Close(); }
                catch { }
            }
            mutex.ReleaseMutex();
        }
    }
    /// <summary>
    /// A plain pair of a room number and its topic text, as stored in the list and the file.
    /// </summary>
    class TopicItem
    {
        public string topic;
        public ushort vroom;
    }
}
