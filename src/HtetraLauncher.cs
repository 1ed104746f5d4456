/*
 * Starts a local tetris client (Tet4.exe) from its own folder, either against a Python server on
 * loopback ports 15000 and 15001 or through an encrypted relay to a remote server. Main takes a
 * per-folder mutex, compiles controls.json into controls.runtime.bin, and optionally gets a web
 * login session. It then reads the bootstrap string. A RemoteGateway rewrites the bootstrap to
 * point at its own loopback listeners and carries each game connection over TLS to a
 * certificate-pinned host. The game runs with that bootstrap as its argument, and the gateway is
 * torn down only after the game process exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class HtetraLauncher {
	/// <summary>
	/// Only IPv4 loopback listeners count, so a server bound to the any-address on the same port is
	/// not seen as listening.
	/// </summary>
	private static bool Listening(int port){
		foreach(IPEndPoint point in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
			if(point.Port==port&&point.Address.Equals(IPAddress.Loopback))return true;
		return false;
	}
	/// <summary>
	/// Local mode needs both ports; Main treats a single open port as a half-started server.
	/// </summary>
	private static bool Ready(){return Listening(15000)&&Listening(15001);}
	/// <summary>
	/// Search order is the HTETRIS_PYTHON file, then a fixed python.exe under the user profile's
	/// cache folder, then each PATH entry with surrounding quotes trimmed; the first existing file
	/// wins, with no version check.
	/// </summary>
	private static string Python(){
		string configured=Environment.GetEnvironmentVariable("HTETRIS_PYTHON");
		if(!string.IsNullOrEmpty(configured)&&File.Exists(configured))return configured;
		string sandbox=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
			".cache\\codex-runtimes\\codex-primary-runtime\\dependencies\\python\\python.exe");
		if(File.Exists(sandbox))return sandbox;
		foreach(string part in (Environment.GetEnvironmentVariable("PATH")??"").Split(';')){
			string candidate=Path.Combine(part.Trim('"'),"python.exe");
			if(File.Exists(candidate))return candidate;
		}
		throw new Exception("Python 3 is required to start the local server. Set HTETRIS_PYTHON to python.exe.");
	}
	/// <summary>
	/// Every failure, including those thrown by the helpers below, ends in the catch at the bottom:
	/// an error box and exit code 1. Cancelling the web login or finding the folder already running
	/// exits with 0.
	/// </summary>
	[STAThread]
	private static int Main(string[] args){
		try{
			string client=AppDomain.CurrentDomain.BaseDirectory;
			// The mutex is held for the whole run, including while the game is open, so a second
			// launch from the same folder stops at the Acquired check.
			using(LauncherInstance instance=new LauncherInstance(client)){
				if(!instance.Acquired){
					MessageBox.Show("이 폴더의 게임이 이미 실행 중입니다.","h-tetra",MessageBoxButtons.OK,MessageBoxIcon.Information);
					return 0;
				}
				if(!File.Exists(Path.Combine(client,"Tet4.exe")))throw new Exception("Tet4.exe가 없습니다. 배포 ZIP을 모두 같은 폴더에 풀어 주세요.");
				// Controls are compiled before any login or network step, so an invalid
				// controls.json stops the launch early.
				ClientControls.Prepare(client);
				bool webLogin=File.Exists(Path.Combine(client,"launcher-login.json"));
				// When launcher-login.json exists, a null session means the prompt produced no
				// login, and the launcher quits quietly.
				using(WebLoginSession session=webLogin?WebLogin.Prompt(client):null){
				if(webLogin&&session==null)return 0;
				// The package root is two folders above the client folder; the server script and
				// its working directory are resolved from it.
				string package=Path.GetFullPath(Path.Combine(client,"../.."));
				string bootstrapPath=Path.Combine(client,"bootstrap.txt");
				// The only accepted argument form is exactly "--profile <path>", which replaces
				// bootstrap.txt; any other argument count or flag throws the usage message.
				if(args.Length!=0){
					if(args.Length!=2||args[0]!="--profile")throw new Exception("Usage: h-tetra.exe --profile account.bootstrap");
					bootstrapPath=Path.GetFullPath(args[1]);
				}
				// The 8192-byte cap applies only to file bootstraps, since a session supplies its
				// own bootstrap text.
				if(session==null&&new FileInfo(bootstrapPath).Length>8192)throw new Exception("Invalid account profile size.");
				string bootstrap=session!=null?session.Bootstrap:File.ReadAllText(bootstrapPath,Encoding.GetEncoding(949)).Trim();
				string accessPath=Path.Combine(client,"client-connection.json");
				// Remote mode is chosen by a session first, then by client-connection.json next to
				// the client; with neither, the bootstrap must already target the local server.
				RemoteGateway gateway=session!=null?new RemoteGateway(bootstrap,session.Connection):(File.Exists(accessPath)?new RemoteGateway(bootstrap,accessPath):null);
				try{
					if(gateway!=null)bootstrap=gateway.Bootstrap;
					else if(!bootstrap.StartsWith("metp://127.0.0.1:15000/"))throw new Exception("Remote access requires client-connection.json.");
					// A running local server on both ports is reused instead of starting another.
					if(gateway==null&&!Ready()){
						if(Listening(15000)||Listening(15001))throw new Exception("Only part of the local server is listening. Check ports 15000 and 15001.");
						string serverScript=Path.Combine(package,"tools/run_local_server.py");
						// The Process object is disposed when this block ends, but the server it
						// started is not stopped by that and keeps running after the launcher
						// exits.
						using(Process server=Process.Start(new ProcessStartInfo(Python(),"-u \""+serverScript+"\"") {
							UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=Path.Combine(package,"server")})){
							// Polls up to 200 times at 100 ms, about 20 seconds, and stops early
							// once both ports listen or the server process exits.
							for(int i=0;i<200&&!Ready()&&!server.HasExited;i++)Thread.Sleep(100);
							if(!Ready())throw new Exception("Local server did not start. See server/data/local-server.log.");
						}
					}
					// The launcher blocks until the game exits, which keeps the gateway's relays
					// alive for the game's whole session.
					using(Process game=Process.Start(new ProcessStartInfo(Path.Combine(client,"Tet4.exe"),bootstrap){UseShellExecute=false,WorkingDirectory=client}))game.WaitForExit();
				}finally{if(gateway!=null)gateway.Dispose();}
				}
			}
			return 0;
		}catch(Exception error){
			MessageBox.Show(error.Message,"h-tetra",MessageBoxButtons.OK,MessageBoxIcon.Error);
			return 1;
		}
	}
}

/// <summary>
/// Lets only one launcher run per client folder by holding a named mutex.
/// </summary>
internal sealed class LauncherInstance:IDisposable{
	private readonly Mutex mutex;
	public bool Acquired{get;private set;}
	public static string NameFor(string folder){
		// Normalising case, full path and trailing separators makes "C:\Game\" and "c:\game" hash
		// to the same name; the Local\ prefix scopes the mutex to the current logon session.
		string key=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar).ToUpperInvariant();
		using(SHA256 hash=SHA256.Create())return "Local\\HtetrisLauncher-"+
			BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-","");
	}
	public LauncherInstance(string folder){
		mutex=new Mutex(false,NameFor(folder));
		// WaitOne(0) does not block. An abandoned mutex means the previous holder exited without
		// releasing it, and ownership passes to this thread, so it counts as acquired.
		try{Acquired=mutex.WaitOne(0);}catch(AbandonedMutexException){Acquired=true;}
	}
	/// <summary>
	/// ReleaseMutex must run on the thread that acquired it, which Main's using block ensures.
	/// </summary>
	public void Dispose(){if(Acquired){mutex.ReleaseMutex();Acquired=false;}mutex.Dispose();}
}

/// <summary>
/// Exposes two loopback listeners, directory and game, and relays each accepted connection over its
/// own TLS tunnel to the configured server, authenticated by the member, ticket and a per-run
/// launch value.
/// </summary>
internal sealed class RemoteGateway:IDisposable{
	private readonly string host,pin,member,ticket,launch;
	private readonly int port;
	private readonly TcpListener directory,game;
	/// <summary>
	/// Caps concurrent relays at 32; each acquired slot is released in Relay's finally.
	/// </summary>
	private readonly SemaphoreSlim slots=new SemaphoreSlim(32,32);
	/// <summary>
	/// Tracks every open local and remote socket so Dispose can close active relays, not just the
	/// listeners.
	/// </summary>
	private readonly List<TcpClient> sockets=new List<TcpClient>();
	private volatile bool stopped;
	public string Bootstrap{get;private set;}
	/// <summary>
	/// The game listener's OS-assigned port; Tunnel sends it to the server in each request.
	/// </summary>
	public int GamePort{get{return ((IPEndPoint)game.LocalEndpoint).Port;}}
	private static string Required(Dictionary<string,object> values,string key){
		object value;if(!values.TryGetValue(key,out value)||!(value is string)||((string)value).Length==0)
			throw new Exception("Invalid client connection settings: "+key);return (string)value;
	}
	/// <summary>
	/// IPv4 literals are accepted and IPv6 literals rejected. Names must be at most 253 characters,
	/// pass the DNS check, and use only letters, digits, dots and hyphens, starting and ending
	/// alphanumeric.
	/// </summary>
	internal static bool ValidServerHost(string value){
		IPAddress address;
		if(IPAddress.TryParse(value,out address))return address.AddressFamily==AddressFamily.InterNetwork;
		return value.Length<=253&&Uri.CheckHostName(value)==UriHostNameType.Dns&&
			System.Text.RegularExpressions.Regex.IsMatch(value,"\\A[A-Za-z0-9](?:[A-Za-z0-9.-]*[A-Za-z0-9])?\\z");
	}
	/// <summary>
	/// The size cap is checked on the file before it is read.
	/// </summary>
	private static Dictionary<string,object> Configuration(string configPath){
		if(new FileInfo(configPath).Length>8192)throw new Exception("Connection settings are too large.");
		return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(configPath));
	}
	public RemoteGateway(string bootstrap,string configPath):this(bootstrap,Configuration(configPath)){}
	public RemoteGateway(string bootstrap,Dictionary<string,object> config){
		host=Required(config,"server_host");pin=Required(config,"certificate_sha256").ToLowerInvariant();
		// The port must deserialize as an int, so a quoted port such as "15000" is rejected.
		object portValue;if(!config.TryGetValue("server_port",out portValue)||!(portValue is int))
			throw new Exception("Invalid server port.");
		port=(int)portValue;
		if(!ValidServerHost(host)||port<1024||port>65535||
			!System.Text.RegularExpressions.Regex.IsMatch(pin,"\\A[0-9a-f]{64}\\z"))
			throw new Exception("Invalid server hostname, IPv4 address or certificate fingerprint.");
		// The appended CRLF matches the trailing two bytes that Fields excludes from parsing.
		byte[] raw=Encoding.GetEncoding(949).GetBytes(bootstrap+"\r\n");
		Dictionary<string,object> fields=Fields(raw);
		member=Required(fields,"k3e");ticket=Required(fields,"k8e");
		// Ticket length is counted in characters and must be 32 to 128.
		if(ticket.Length<32||ticket.Length>128)throw new Exception("Reissue this account's connection file before remote use.");
		// 32 random bytes become a 64-character lowercase hex launch id that is sent with every
		// tunnel request of this run.
		byte[] random=new byte[32];using(RandomNumberGenerator generator=RandomNumberGenerator.Create())generator.GetBytes(random);
		launch=BitConverter.ToString(random).Replace("-","").ToLowerInvariant();
		// Port 0 lets the OS pick free ports; both listeners accept only loopback connections.
		directory=new TcpListener(IPAddress.Loopback,0);game=new TcpListener(IPAddress.Loopback,0);
		try{
			directory.Start(16);game.Start(16);
			int separator=bootstrap.IndexOf('/',7);
			if(separator<0)throw new Exception("Invalid bootstrap header.");
			Bootstrap="metp://127.0.0.1:"+((IPEndPoint)directory.LocalEndpoint).Port+bootstrap.Substring(separator);
			// Opening and closing one directory tunnel checks reachability, the certificate and
			// the credentials before the game starts, so a rejected connection file fails the
			// launch here.
			using(TunnelStream test=Tunnel("directory")){}
			// The accept loops start only after the test tunnel succeeds; on any failure the catch
			// stops both listeners.
			ThreadPool.QueueUserWorkItem(delegate(object state){Accept(directory,"directory");},null);
			ThreadPool.QueueUserWorkItem(delegate(object state){Accept(game,"game");},null);
		}catch{Dispose();throw;}
	}
	/// <summary>
	/// Parses the part after the first ';' as key:byteLength=value items joined by '&amp;'. For
	/// ";k3e:3=abc&amp;k8e:2=xy\r\n" this yields k3e=abc and k8e=xy, ending exactly at the CRLF.
	/// </summary>
	private static Dictionary<string,object> Fields(byte[] bytes){
		Dictionary<string,object> values=new Dictionary<string,object>();
		int separator=Array.IndexOf(bytes,(byte)';');int index=separator+1;
		if(separator<0)throw new Exception("Invalid bootstrap fields.");
		// The last two bytes are the CRLF, so parsing stops before them.
		while(index<bytes.Length-2){
			int colon=Array.IndexOf(bytes,(byte)':',index);
			int equals=colon<0?-1:Array.IndexOf(bytes,(byte)'=',colon+1);
			int length;
			// The length counts bytes in code page 949, not characters, and the value may not run
			// into the trailing CRLF.
			if(equals<0||!int.TryParse(Encoding.ASCII.GetString(bytes,colon+1,equals-colon-1),out length)||
				length<0||length>8192||equals+1+length>bytes.Length-2)
				throw new Exception("Invalid bootstrap field length.");
			string key=Encoding.ASCII.GetString(bytes,index,colon-index);
			// Dictionary.Add throws on a repeated key.
			values.Add(key,Encoding.GetEncoding(949).GetString(bytes,equals+1,length));index=equals+1+length;
			if(index<bytes.Length-2){
				if(bytes[index++]!='&')throw new Exception("Invalid bootstrap separator.");
			}
		}return values;
	}
	/// <summary>
	/// Trust rests on the pin alone: chain and policy errors are not consulted. The certificate
	/// must be within its validity dates, and the SHA-256 of its raw encoding must equal the
	/// configured lowercase hex fingerprint.
	/// </summary>
	private bool Certificate(object sender,X509Certificate certificate,X509Chain chain,SslPolicyErrors errors){
		if(certificate==null)return false;
		using(X509Certificate2 current=new X509Certificate2(certificate)){
			if(DateTime.UtcNow<current.NotBefore.ToUniversalTime()||DateTime.UtcNow>current.NotAfter.ToUniversalTime())return false;
			using(SHA256 hash=SHA256.Create()){
				string actual=BitConverter.ToString(hash.ComputeHash(current.RawData)).Replace("-","").ToLowerInvariant();
				return actual==pin;
			}
		}
	}
	private TunnelStream Tunnel(string service){
		TunnelStream tunnel=new TunnelStream();
		tunnel.Client=new TcpClient();
		try{
			// Connect waits at most 8 seconds; TLS reads and writes then time out after 10 seconds
			// during the handshake and request.
			IAsyncResult connecting=tunnel.Client.BeginConnect(host,port,null,null);
			using(connecting.AsyncWaitHandle)if(!connecting.AsyncWaitHandle.WaitOne(8000))throw new IOException("Server connection timed out.");
			tunnel.Client.EndConnect(connecting);tunnel.Client.NoDelay=true;
			tunnel.Stream=new SslStream(tunnel.Client.GetStream(),false,Certificate);
			tunnel.Stream.ReadTimeout=10000;tunnel.Stream.WriteTimeout=10000;
			// Only TLS 1.2 is offered, and revocation is not checked.
			tunnel.Stream.AuthenticateAsClient(host,null,System.Security.Authentication.SslProtocols.Tls12,false);
			Dictionary<string,object> request=new Dictionary<string,object>{{"version",1},{"service",service},{"member",member},
				{"ticket",ticket},{"launch",launch},{"port",GamePort}};
			byte[] payload=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(request));
			// A 4-byte big-endian length precedes the JSON; a 100-byte payload is sent as 00 00 00
			// 64.
			byte[] length=BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payload.Length));
			tunnel.Stream.Write(length,0,4);tunnel.Stream.Write(payload,0,payload.Length);tunnel.Stream.Flush();
			// A single zero byte is the server's acceptance; any other byte, or end of stream
			// (-1), counts as rejection.
			if(tunnel.Stream.ReadByte()!=0)throw new IOException("Server rejected this account's connection file.");
			// After acceptance the read timeout grows to 310 seconds, so an idle relay survives
			// longer before Relay ends it.
			tunnel.Stream.ReadTimeout=310000;return tunnel;
		}catch{tunnel.Dispose();throw;}
	}
	private sealed class TunnelStream:IDisposable{
		public TcpClient Client;public SslStream Stream;
		public void Dispose(){if(Stream!=null)Stream.Dispose();if(Client!=null)Client.Close();}
	}
	private void Accept(TcpListener listener,string service){
		try{while(!stopped){
			TcpClient native=listener.AcceptTcpClient();
			// When all 32 slots are taken, the new connection is closed at once rather than
			// queued.
			if(!slots.Wait(0)){native.Close();continue;}
			lock(sockets)sockets.Add(native);
			ThreadPool.QueueUserWorkItem(delegate(object state){Relay(native,service);},null);
		}}catch(SocketException){}catch(ObjectDisposedException){}
	}
	/// <summary>
	/// The pool thread copies game-to-server while this thread copies server-to-game. When either
	/// direction ends, closing both sockets breaks the other direction's blocking Read.
	/// </summary>
	private void Relay(TcpClient native,string service){
		TunnelStream remote=null;
		try{
			native.NoDelay=true;remote=Tunnel(service);
			lock(sockets)sockets.Add(remote.Client);
			NetworkStream localStream=native.GetStream();SslStream remoteStream=remote.Stream;
			ThreadPool.QueueUserWorkItem(delegate(object state){
				try{Copy(localStream,remoteStream);}catch(IOException){}catch(ObjectDisposedException){}
				finally{native.Close();remote.Client.Close();}
			},null);
			Copy(remoteStream,localStream);
		}catch(IOException){}catch(SocketException){}catch(System.Security.Authentication.AuthenticationException){}
		catch(ObjectDisposedException){}
		finally{native.Close();if(remote!=null)remote.Dispose();
			// Runs once per accepted connection, so the slot taken in Accept is always returned,
			// even when opening the tunnel fails.
			lock(sockets){sockets.Remove(native);if(remote!=null)sockets.Remove(remote.Client);}slots.Release();}
	}
	private static void Copy(Stream source,Stream target){
		byte[] buffer=new byte[16384];int count;
		// Flushing after each chunk sends small game packets without waiting to fill the buffer; a
		// zero-byte read means the peer closed.
		while((count=source.Read(buffer,0,buffer.Length))!=0){target.Write(buffer,0,count);target.Flush();}
	}
	/// <summary>
	/// Setting stopped first keeps the accept loops from continuing once the listeners are stopped.
	/// </summary>
	public void Dispose(){
		stopped=true;
		if(directory!=null)directory.Stop();if(game!=null)game.Stop();
		lock(sockets){foreach(TcpClient socket in sockets)socket.Close();sockets.Clear();}
	}
}

/// <summary>
/// Validates controls.json and compiles it into the fixed binary layout that the client reads from
/// controls.runtime.bin.
/// </summary>
internal static class ClientControls {
	public const string DefaultJson = "{\n  \"version\": 1,\n  \"enabled\": true,\n  \"das_ms\": 145,\n  \"arr_ms\": 33,\n  \"soft_drop_arr_ms\": 33,\n  \"keys\": {\n    \"left\": [\"Left\"],\n    \"right\": [\"Right\"],\n    \"soft_drop\": [\"Down\"],\n    \"hard_drop\": [\"Space\"],\n    \"rotate_cw\": [\"Up\", \"X\"],\n    \"rotate_ccw\": [\"Z\", \"LControl\", \"RControl\"],\n    \"hold\": [\"LShift\", \"RShift\", \"C\"]\n  }\n}\n";
	/// <summary>
	/// Key names map to scan codes case-insensitively, so "q" and "Q" are the same key.
	/// </summary>
	static readonly Dictionary<string, int> Scans = BuildScans();
	static readonly Dictionary<string, int> Actions = new Dictionary<string, int> {
		{"left",0x01},{"right",0x02},{"soft_drop",0x04},{"hard_drop",0x05},{"hold",0x06},
		{"rotate_cw",0x07},{"rotate_ccw",0x08},{"item_target_1",0x09},{"item_target_2",0x0a},
		{"item_target_3",0x0b},{"item_target_4",0x0c},{"item_target_5",0x0d},{"item_target_6",0x0e},
		{"use_item",0x0f},{"discard_item",0x10}};
	private static Dictionary<string,int> BuildScans(){
		Dictionary<string,int> result=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
		string[] rows=new string[]{"Q W E R T Y U I O P","A S D F G H J K L","Z X C V B N M"};
		int[] starts=new int[]{0x10,0x1e,0x2c};
		for(int row=0;row<rows.Length;row++){
			string[] labels=rows[row].Split(' ');
			// Letter rows get consecutive codes from their start, so E is 0x10+2 = 0x12 and Z is
			// 0x2c.
			for(int column=0;column<labels.Length;column++)result[labels[column]]=starts[row]+column;
		}
		// Digits 1 to 9 map to 2 to 10, and 0 follows 9 at 0x0b.
		for(int number=1;number<=9;number++)result[number.ToString()]=number+1;
		result["0"]=0x0b;
		string[] names=new string[]{"Left","Right","Up","Down","Space","LShift","RShift","LControl","RControl",
			"Home","End","PageUp","PageDown","Insert","Delete","CapsLock","Backspace","Grave","Minus","Equals",
			"LeftBracket","RightBracket","Backslash","Semicolon","Quote","Comma","Period","Slash",
			"NumPad0","NumPad1","NumPad2","NumPad3","NumPad4","NumPad5","NumPad6","NumPad7","NumPad8","NumPad9",
			"Decimal","Add","Subtract","Multiply","Divide"};
		int[] scans=new int[]{0xcb,0xcd,0xc8,0xd0,0x39,0x2a,0x36,0x1d,0x9d,0xc7,0xcf,0xc9,0xd1,0xd2,0xd3,0x3a,0x0e,0x29,
			0x0c,0x0d,0x1a,0x1b,0x2b,0x27,0x28,0x33,0x34,0x35,0x52,0x4f,0x50,0x51,0x4b,0x4c,0x4d,0x47,0x48,0x49,
			0x53,0x4e,0x4a,0x37,0xb5}; // 0xb5 = NumPad/ (0x35 plus the extended bit), not main Slash.
		for(int index=0;index<names.Length;index++)result[names[index]]=scans[index];
		return result;
	}
	private static Exception Invalid(string message){return new Exception("controls.json: "+message);}
	/// <summary>
	/// The value must deserialize as an int, so 145.5 or "145" fails even when in range.
	/// </summary>
	private static int Integer(Dictionary<string,object> config,string key,int min,int max){
		object value;if(!config.TryGetValue(key,out value)||!(value is int)||(int)value<min||(int)value>max)
			throw Invalid(key+" must be an integer from "+min+" to "+max+".");return (int)value;
	}
	private static void Known(Dictionary<string,object> data,params string[] allowed){
		foreach(string key in data.Keys)if(Array.IndexOf(allowed,key)<0)throw Invalid("Unknown setting: "+key);
	}
	/// <summary>
	/// An unknown top-level setting, unknown action, unknown or non-string key name, duplicate key
	/// or missing required action throws with a message prefixed "controls.json:".
	/// </summary>
	public static byte[] Compile(string json){
		if(json.Length>16384)throw Invalid("File is too large.");
		Dictionary<string,object> root;
		try{root=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(json);}catch(Exception)
			{throw Invalid("Invalid JSON syntax.");}
		if(root==null)throw Invalid("Expected an object.");
		Known(root,"version","enabled","das_ms","arr_ms","soft_drop_arr_ms","keys");
		Integer(root,"version",1,1);object enabledValue;
		if(!root.TryGetValue("enabled",out enabledValue)||!(enabledValue is bool))throw Invalid("enabled must be true or false.");
		bool enabled=(bool)enabledValue;int das=Integer(root,"das_ms",0,1000);int arr=Integer(root,"arr_ms",0,500);
		// soft_drop_arr_ms is optional with a default of 33, and unlike arr_ms it cannot be 0.
		int softArr=root.ContainsKey("soft_drop_arr_ms")?Integer(root,"soft_drop_arr_ms",1,500):33;
		object keysValue;if(!root.TryGetValue("keys",out keysValue)||!(keysValue is Dictionary<string,object>))throw Invalid("Missing keys object.");
		Dictionary<string,object> keys=(Dictionary<string,object>)keysValue;
		// The map has one byte per scan code: 0xff means unmapped, 0 marks the fixed and reserved
		// scan codes listed below, and other values are action codes.
		byte[] map=new byte[256];
		for(int scan=0;scan<map.Length;scan++)map[scan]=0xff;
		int[] fixedKeys=new int[]{0xcb,0xcd,0x9d,0x1d,0x2c,0xd1,0xc7,0xc8,0x2d,0xcf,0xc9,0xd0,0x39,0x2a,0x36,0x2e,0xd2,0x4f,0x50,0x51,0x4b,0x4c,0x4d,0x47,0x48,0x49,0x52};
		foreach(int scan in fixedKeys)map[scan]=0;
		Dictionary<int,string> keyUse=new Dictionary<int,string>();
		foreach(KeyValuePair<string,object> pair in keys){
			int action;
			if(!Actions.TryGetValue(pair.Key,out action))throw Invalid("Unknown action: "+pair.Key);
			// Any item action (code 0x09 and up) zeroes its own pair of reserved scan codes;
			// item_target_1 (0x09) uses reserved[0], and discard_item (0x10) uses reserved[7].
			if(action>=0x09){
				int[][] reserved=new int[][]{new int[]{0x02,0x10},new int[]{0x03,0x11},new int[]{0x04,0x12},
					new int[]{0x05,0x1e},new int[]{0x06,0x1f},new int[]{0x07,0x20},new int[]{0x29,0x2f},new int[]{0x14,0x13}};
				foreach(int scan in reserved[action-0x09])map[scan]=0;
			}
		}
		// The first pass already rejected unknown actions, so the Actions lookup here cannot fail.
		// User bindings are written after the zeroing, so they override fixed and reserved
		// entries.
		foreach(KeyValuePair<string,object> pair in keys){
			int action=Actions[pair.Key];
			IList names=pair.Value as IList;
			if(names==null||names.Count<1||names.Count>8)throw Invalid(pair.Key+" requires an array of 1 to 8 key names.");
			foreach(object item in names){
				int scan;
				if(!(item is string)||!Scans.TryGetValue((string)item,out scan))
					throw Invalid("Unsupported key: "+item);
				string previous;
				// Duplicates are detected by scan code across all actions, so binding Down to two
				// actions fails.
				if(keyUse.TryGetValue(scan,out previous))throw Invalid("Duplicate key "+item+" ("+previous+", "+pair.Key+").");
				keyUse.Add(scan,pair.Key);
				map[scan]=(byte)action;
			}
		}
		string[] requiredActions=new string[]{"left","right","soft_drop","hard_drop","hold","rotate_cw","rotate_ccw"};
		foreach(string required in requiredActions)if(!keys.ContainsKey(required))throw Invalid("Missing action: "+required);
		MemoryStream output=new MemoryStream();BinaryWriter writer=new BinaryWriter(output);
		// BinaryWriter writes little-endian: four ints, the 256-byte map, then one int, 276 bytes
		// in all.
		writer.Write(0x32435448);writer.Write(enabled?1:0);writer.Write(das);writer.Write(arr);writer.Write(map);writer.Write(softArr);
		byte[] result=output.ToArray();writer.Close();return result;
	}
	public static void Prepare(string client){
		string configuration=Path.Combine(client,"controls.json");
		// A missing controls.json is created from DefaultJson without a byte-order mark.
		if(!File.Exists(configuration))File.WriteAllText(configuration,DefaultJson,new UTF8Encoding(false));
		if(new FileInfo(configuration).Length>16384)throw Invalid("File is too large.");
		byte[] bytes=Compile(File.ReadAllText(configuration,Encoding.UTF8));
		string destination=Path.Combine(client,"controls.runtime.bin");
		// The random suffix keeps concurrent writers from sharing a temporary file.
		string temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
		try{
			File.WriteAllBytes(temporary,bytes);
			// The new file replaces the old one in a single step, so the client never reads a
			// half-written controls.runtime.bin. The finally removes the temporary file if the
			// write or replace failed.
			if(File.Exists(destination))File.Replace(temporary,destination,null);else File.Move(temporary,destination);
		}finally{if(File.Exists(temporary))File.Delete(temporary);}
	}
}
