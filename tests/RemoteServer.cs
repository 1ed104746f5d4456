using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

// Runs the remote server stand-in for a client folder of its own while a test class uses it.
public sealed class RemoteServer:IDisposable{
	public readonly string Client=LauncherTests.Folder();
	private readonly Process process;
	public RemoteServer(){
		process=Process.Start(new ProcessStartInfo(LocalPlayTests.Python(),"\""+LocalPlayTests.Stub("remote_server.py")+"\" \""+Client+"\"")
			{UseShellExecute=false,RedirectStandardOutput=true});
		for(int i=0;i<100&&!System.IO.File.Exists(File("client-connection.json"));i++)Thread.Sleep(100);
	}
	public string File(string name){return Path.Combine(Client,name);}
	public void Dispose(){process.Kill();process.Dispose();}
}
