using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class LocalPlayTests {
	internal static readonly string Here=AppDomain.CurrentDomain.BaseDirectory;
	/// <summary>
	/// Goes four levels up from the test output folder, then into stubs.
	/// </summary>
	internal static string Stub(string name){return Path.GetFullPath(Path.Combine(Here,"../../../../stubs",name));}
	internal static string Python(){
		// Splits on ':', the Unix PATH separator, and returns the first python3 file found.
		foreach(string part in Environment.GetEnvironmentVariable("PATH").Split(':'))
			if(File.Exists(Path.Combine(part,"python3")))return Path.Combine(part,"python3");
		throw new Exception("python3 is not on PATH.");
	}
	[Fact]
	public void LauncherStartsTheLocalServerAndTheGame(){
		string package=LauncherTests.Folder(),client=Path.Combine(package,"client","local"),server=Path.Combine(package,"server");
		Directory.CreateDirectory(client);Directory.CreateDirectory(server);Directory.CreateDirectory(Path.Combine(package,"tools"));
		File.Copy(Path.Combine(Here,"h-tetra.exe"),Path.Combine(client,"h-tetra.exe"));
		File.Copy(Path.Combine(Here,"Tet4.exe"),Path.Combine(client,"Tet4.exe"));
		File.Copy(Stub("bootstrap.txt"),Path.Combine(client,"bootstrap.txt"));
		File.Copy(Stub("tools/run_local_server.py"),Path.Combine(package,"tools","run_local_server.py"));
		ProcessStartInfo start=new ProcessStartInfo("mono","h-tetra.exe"){UseShellExecute=false,WorkingDirectory=client,
			RedirectStandardInput=true,RedirectStandardOutput=true};
		// With DISPLAY removed the launcher sees no X display, and HTETRIS_PYTHON names the
		// interpreter found on PATH.
		start.EnvironmentVariables.Remove("DISPLAY");start.EnvironmentVariables["HTETRIS_PYTHON"]=Python();
		string log=Path.Combine(server,"data","local-server.log");
		try{
			using(Process launcher=Process.Start(start)){
				// Closing standard input at once gives the launcher end of input, and the run must
				// then finish within 60 seconds with exit code 0.
				launcher.StandardInput.Close();
				Assert.True(launcher.WaitForExit(60000));
				Assert.Equal(0,launcher.ExitCode);
			}
			Assert.Contains("game: welcome player",File.ReadAllText(log));
			Assert.True(File.Exists(Path.Combine(client,"controls.runtime.bin")));
		}finally{
			// The local server's process id is read from the "process N" text in its log, so that
			// process is killed even when an assertion above failed.
			if(File.Exists(log))Process.GetProcessById(int.Parse(Regex.Match(File.ReadAllText(log),"process (\\d+)").Groups[1].Value)).Kill();
		}
	}
}
