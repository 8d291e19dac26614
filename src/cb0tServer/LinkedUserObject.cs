using System;
using System.Net;

namespace cb0tServer
{
	/// <summary>
	/// Field holder. region and personal_message start empty, while name, version and the address
	/// and avatar fields start null.
	/// </summary>
	class LinkedUserObject
	{
		public string name;
		public string region		= String.Empty;
		public string personal_message = String.Empty;
		public string version;
		public ushort file_count;
		public uint line_type;
		public IPAddress external_ip;
		public ushort dc_port;
		public IPAddress node_ip;								// node ip and port = connecting to this line
		public ushort node_port;
		public IPAddress local_ip;
		public bool browse;
		public bool admin;
		public bool visible;
		public byte age;
		public byte sex;
		public byte location;
		public byte[] avatar;
		public int avatar_count;								// used as timeout, incremented as it ages
	}
}
