// Stand-in for Tet4.exe, the game client, which is not part of this project: it connects as the game does, to the
// directory named by the bootstrap and then to the game server that the directory answers, prints what it is told
// and the compiled key settings, and stays connected until a line is typed or standard input ends.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

internal static class Tet4 {
	private static string Talk(string address,string bootstrap,out TcpClient client){
		int colon=address.LastIndexOf(':');
		client=new TcpClient(address.Substring(0,colon),int.Parse(address.Substring(colon+1)));
		Encoding encoding=Encoding.GetEncoding(949);
		StreamWriter writer=new StreamWriter(client.GetStream(),encoding);writer.Write(bootstrap+"\n");writer.Flush();
		string reply=new StreamReader(client.GetStream(),encoding).ReadLine();
		if(reply==null)throw new IOException(address+" closed the connection.");return reply;
	}
	private static int Main(string[] args){
		TcpClient directory=null,game=null;
		try{
			string bootstrap=args[0];
			string server=Talk(bootstrap.Substring(7,bootstrap.IndexOf('/',7)-7),bootstrap,out directory);
			Console.WriteLine("directory: game server "+server);
			Console.WriteLine("game: "+Talk(server,bootstrap,out game));
			byte[] controls=File.ReadAllBytes("controls.runtime.bin");
			Console.WriteLine("controls: enabled "+BitConverter.ToInt32(controls,4)+", das "+BitConverter.ToInt32(controls,8)+
				" ms, arr "+BitConverter.ToInt32(controls,12)+" ms");
			Console.ReadLine();return 0;
		}catch(Exception error){Console.WriteLine("Tet4: "+error.Message);return 1;}
		finally{if(directory!=null)directory.Close();if(game!=null)game.Close();}
	}
}
