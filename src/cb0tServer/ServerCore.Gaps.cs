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
            this.hidden_words = new List<string>();
            this.translator = new Translator();
            this.tor = new TorList();
        }
        private void CheckFirewall() { }
        private void DownloadServerListWorker() { }
        private void ExpireFirewallTests() { }
        private void ExpireList() { }
        private void IPSend(UserObject userobj) { }
        private bool LinkFilterPM(LinkedUserObject user, string text) { return true; }
        private string LinkFilterText(LinkedUserObject user, string text) { return text; }
        private bool LoadRooms() { return false; }
        private void OnDnsAfter(UserObject userobj) { }
        private void OnDynamicTimer() { }
        private void OnLinkedAdminCommand(LinkedUserObject admin, string command, UserObject target, string args) { }
        private void OnRoomInfo() { }
        private void OnSCASJoin(SCASObject scas) { }
        private bool OnSCASJoinCheck(SCASObject scas) { return false; }
        private void OnTimer() { }
        private void OnWordFilterAfter(UserObject userobj, string text) { }
        private string OnWordFilterBefore(UserObject userobj, string text) { return text; }
        private void ProcessReceivedPacket(UserObject client, byte id, AresDataPacket packet) { }
        private void PushMyRoom() { }
        private void QuizOnText(UserObject userobj, string text) { }
        private void QuizOnTimer() { }
        private void SaveRooms(bool b) { }
        private void ServiceUDPListener() { }
    }
}
