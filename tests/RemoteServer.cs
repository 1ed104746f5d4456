using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

// Runs the remote server stand-in, with its login site and the account tester, for a client folder of its own
// while a test class uses it.
public sealed class RemoteServer:IDisposable{
	public readonly string Client=LauncherTests.Folder();
	private readonly Process process;
	public RemoteServer(){
		// The login site and the tester account come from this one process.
		process=Process.Start(new ProcessStartInfo("python3","\""+LocalPlayTests.Stub("remote_server.py")+"\" \""+Client+"\" tester:tetris1234")
			{UseShellExecute=false,RedirectStandardOutput=true});
		// Waits up to 10 s for client-connection.json as the ready signal, without failing if it
		// never appears.
		for(int i=0;i<100&&!System.IO.File.Exists(File("client-connection.json"));i++)Thread.Sleep(100);
	}
	public string File(string name){return Path.Combine(Client,name);}
	public void Dispose(){process.Kill();process.Dispose();}
}
