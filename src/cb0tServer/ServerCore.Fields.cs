/*
 * Holds the state the core's handlers share: the running connect 4 games that #c4 finds, creates
 * and removes, the ban lines the word filter appends, and helper objects made once per core. The
 * constructor assigns every field, so none of them starts out null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using Ares.ServerComponents;

namespace cb0tServer
{
    public partial class ServerCore
    {
        private List<string> banstats;
        private List<Connect4> c4_sessions;
        private List<string> hidden_words;
        private LinkClient link_client;
        private TorList tor;
        private Translator translator;
        private List<IPAddress> udp_firewall_checkers;

        public ServerCore()
        {
            this.link_client = new LinkClient();
            this.banstats = new List<string>();
            this.udp_firewall_checkers = new List<IPAddress>();
            this.c4_sessions = new List<Connect4>();
            this.hidden_words = new List<string>(new string[] { "#whisper" });
            this.translator = new Translator();
            this.tor = new TorList();
        }
    }
}
