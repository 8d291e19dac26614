/*
 * Translates a user's text through Google's translate page on a background thread and posts the
 * result into the user's room as public text under that user's name. Query stores the user and
 * text and starts Work only when no translation is running; calls made while busy are silently
 * ignored. Work builds the request with the language pair from GetCode. GetCode maps the user's
 * translate_type to a pair in the same order as the names from Languages. Work cuts the result box
 * out of the returned HTML and decodes a few entities. Failures produce no message, and busy is
 * cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net; // webrequest
using System.Threading; // using threads
using System.IO; // stream reader
using System.Web;

namespace cb0tServer
{
    class Translator
    {
        System.Threading.Thread thread;
        bool busy = false;
        UserObject userobj;
        string text;
        public void Query(UserObject userobj, string text)
        {
            if (busy)
                return;
            this.userobj = userobj;
            this.text = text;
            busy = true;
            thread = new Thread(Work);
            thread.Start();
            return;
        }
        /// <summary>
        /// An array index here equals the translate_type handled in GetCode. For example, index 3,
        /// "English to German", maps to "en|de".
        /// </summary>
        public string[] Languages()
        {
            return new List<string> { "English to Arabic", "English to Dutch", "English to French", "English to German",
            "English to Greek", "English to Italian", "English to Portuguese", "English to Spanish", "English to Russian", "Arabic to English",
            "Dutch to English", "French to English", "German to English", "Greek to English", "Italian to English", "Portuguese to English",
            "Spanish to English", "Russian to English"}.ToArray();

        }
        string removeEntities(string str)
        {
            string s = str;
            s = s.Replace("&quot;", "\"");
            s = s.Replace("&#160;", " ");
            // &#39; is decoded here in addition to the entities the dictionary helper handles.
            s = s.Replace("&#39;", "'");
            s = s.Replace("&lt;", "<");
            s = s.Replace("&gt;", ">");
            s = s.Replace("&amp;", "&");
            return s;
        }
        string GetCode()
        {

            // The 18 cases, 0 to 17, follow the order of the names in Languages.
            switch (userobj.translate_type)
            {
                case 0:
                    return "en|ar";
                case 1:
                    return "en|nl";
                case 2:
                    return "en|fr";
                case 3:
                    return "en|de";
                case 4:
                    return "en|el";
                case 5:
                    return "en|it";
                case 6:
                    return "en|pt";
                case 7:
                    return "en|es";
                case 8:
                    return "en|ru";
                case 9:
                    return "ar|en";
                case 10:
                    return "nl|en";
                case 11:
                    return "fr|en";
                case 12:
                    return "de|en";
                case 13:
                    return "el|en";
                case 14:
                    return "it|en";
                case 15:
                    return "pt|en";
                case 16:
                    return "es|en";
                case 17:
                    return "ru|en";
            }
            // Any other translate_type gives an empty language pair in the request.
            return "";
        }

        void Work()
        {
            busy = true;
            try
            {
                // create a stream reader to read the contents of the web url
                // MSIE 7.0
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://www.google.com/translate_t?hl=en&ie=UTF8&text=" + 
                    Uri.EscapeDataString(text) + "&langpair=" + GetCode());
      
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0; WOW64; SLCC1; .NET CLR 2.0.50727; " + 
                    ".NET CLR 3.0.04506; Media Center PC 5.0)";

                // The whole response is read at once and decoded as UTF-8.
                StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream(), Encoding.UTF8);
                string src = reader.ReadToEnd();
                // If the result marker is missing, nothing is broadcast.
                if (src.IndexOf("<div id=result_box dir=") > -1)
                {
                    src = src.Substring(src.IndexOf("<div id=result_box dir="));
                    // This skips past the rest of the opening div tag. The text up to the next
                    // closing div is taken as the translation, with no tag stripping.
                    src = src.Substring(src.IndexOf(">") + 1);
                    src = src.Substring(0, src.IndexOf("</div>"));
                    UserPool.Broadcast(userobj.vroom,ServerOutboundPackets.PublicTextPacket(userobj.name, "[translator] " + removeEntities(src)));
                }
                reader.Close();

            }
            catch
            {
                // no internet or our api failed
            }
            // busy is reset even after a failure, because the catch swallows every exception.
            busy = false;
        }
    }
}
