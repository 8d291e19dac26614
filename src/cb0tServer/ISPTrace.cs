using System;
using System.Text;
using System.Threading;
using System.IO;
using System.Net;

namespace cb0tServer 
{
    /// <summary>
    /// Runs one geo lookup at a time on a background thread and announces the result to a whole
    /// virtual room.
    /// </summary>
    class ISPTrace
    {
        Thread thread;
        bool busy;
        ushort vroom;
        string query;
        string name;

        public void Query(ushort vroom, UserObject userobj)
        {
            //if a query is in progress let the user know to wait
            if (busy)
            {
                // A request made while a lookup is running gets a retry notice in the room instead
                // of a second query.
                UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("wait a few seconds and then try again"));
                return;
            }

            //set up the query string
            this.vroom = vroom;
            // The IP is what gets looked up. The user's name appears only in the result header.
            this.query = userobj.physical_ip.ToString();
            this.name = userobj.name;

            //start the query
            busy = true;
            this.thread = new Thread(new ThreadStart(this.Work));
            this.thread.Start();
        }

        public void QueryByIP(ushort vroom, string ip)
        {
            //if a query is in progress let the user know to wait
            if (busy)
            {
                UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("wait a few seconds and then try again"));
                return;
            }

            //set up the query string
            this.vroom = vroom;
            this.query = ip;
            // For a raw IP, the address doubles as the displayed name.
            this.name = ip;
            
            //start the query
            busy = true;
            this.thread = new Thread(new ThreadStart(this.Work));
            this.thread.Start();
        }

        /// <summary>
        /// Expects at least five newline-separated lines: country, region, city, latitude,
        /// longitude. Fewer lines throw inside the try and produce the "Unable to trace" notice.
        /// </summary>
        private void Work()
        {
            busy = true;
            WebResponse response = null;

            try
            {

                //build the query url
                WebRequest request = WebRequest.Create("http://geo.example/geo/?q=" + query);

                response = request.GetResponse();
                Stream s = response.GetResponseStream();
                // Encoding.Default is the system's ANSI code page.
                StreamReader sr = new StreamReader(s, Encoding.Default);

                //split up the results
                string[] results = sr.ReadToEnd().Split(new string[] { "\n" }, StringSplitOptions.None);


                TraceObject to = new TraceObject();
                to.country = results[0];
                to.region = results[1];
                to.city = results[2];

                to.SetTime(results[3], results[4]);

                sr.Close();
                s.Flush();
                s.Close();
                response.Close();

                //display the results
                UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("\x0003" + "10" + "\x0007" + "Trace Result for: " + name));
                UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket(" "));

                // alt flips after each printed line, so visible lines alternate between two
                // prefixes. Empty fields are skipped and do not flip it.
                bool alt = true;

                if (to.country.Length > 0)
                {
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("\x0003" + "0" + (alt ? "6" : "3") + "Country: " + to.country));
                    alt = !alt;
                }

                if (to.region.Length > 0)
                {
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("\x0003" + "0" + (alt ? "6" : "3") + "Region: " + to.region));
                    alt = !alt;
                }

                if (to.city.Length > 0)
                {
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("\x0003" + "0" + (alt ? "6" : "3") + "City: " + to.city));
                    alt = !alt;
                }

                // Local time is shown only when both coordinates parsed.
                if (to.got_time)
                {
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("\x0003" + "0" + (alt ? "6" : "3") + "Local Time: " + to.localtime));
                    alt = !alt;
                }

                UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket(" "));
                UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("\x0003" + "10" + "\x0007" + "Trace Complete"));

            }
            catch
            {
                if (response != null) response.Close();
                //there was an error, output to the user
                UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("Unable to trace a result for " + name));
            }

            // Reached after success and after any exception, because the catch swallows
            // everything, so a failed lookup never blocks later ones.
            busy = false;
        }

    }

    class TraceObject
    {
        public string city;
        public string region;
        public string country;
        public int offset;
        public bool dst;
        public bool got_time;


        /// <summary>
        /// Estimates a time zone from coordinates. If either string fails float.TryParse, which
        /// uses the current culture, got_time stays false and no time is shown.
        /// </summary>
        public void SetTime(String _lat, String _lon)
        {
            //translate lattitude
            float lat;
            if (!float.TryParse(_lat, out lat))
                return;

            //translate longitude
            float lon;
            if (!float.TryParse(_lon, out lon))
                return;


            // Northern DST covers April to October for latitudes above 15, southern DST covers
            // October to March below -15, and latitudes from -15 to 15 never get DST. The offset
            // truncates lon/15 toward zero and adds an hour for any east longitude. lon 2.35 gives
            // 1 h (3600 s), lon -74 gives -4 h (-14400 s) and lon 15 gives 2 h.
            got_time = true;

            //get the system utc time
            DateTime now = DateTime.UtcNow;


            //if the lat passes dst threshold and its within time period, set dst true
            if (lat > 15 && now.Month > 3 && now.Month < 11)
                dst = true;

            //if its in the southern hemisphere, opposite dst period
            if (lat < -15)
            {
                if (now.Month > 9 || now.Month < 4)
                    dst = true;
            
            }


            //find the zone offset by longitude
            offset = (int)(lon / 15);

            //must add one for east
            if (lon > 0) offset++;

            //time is in hours, convert to seconds
            offset *= 3600;
        }

        /// <summary>
        /// Recomputed from the current UTC time on every read, in 12-hour form. Hour 0 becomes "12
        /// AM", 12 stays "12 PM", and 13:05 shows as "1:05 PM".
        /// </summary>
        public string localtime
        {

            get
            {
                //get the utc time and alter it by the zone
                DateTime now = DateTime.UtcNow;
                DateTime lt = now.AddSeconds(offset);

                //if its in dst period, add an hour
                if (dst)
                    lt = lt.AddHours(1.0);

                int hour = lt.Hour;
                int minute = lt.Minute;

                //set am/pm
                bool am = true;
                if (hour > 11) am = !am;

                //set 12 hour time
                if (hour > 12) hour -= 12;

                //set 0 to be 12
                if (hour == 0) hour += 12;

                //convert to string for lt results
                return hour + ":" + (minute < 10 ? "0" + minute : minute.ToString()) + " " + (am ? "AM" : "PM");

            }
        }

    }


}
