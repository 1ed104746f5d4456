/*
 * Checks that only one LauncherInstance per folder reports Acquired at a time, and that the folder
 * can be acquired again once the holder is disposed.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

public class LauncherTests {
	internal static string Folder(){
		string folder=Path.Combine(Path.GetTempPath(),"h-tetra-"+Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);return folder;
	}
	private static bool AcquiredElsewhere(string folder){
		bool acquired=false;
		// The attempt runs and is disposed on another thread, and only its Acquired value comes
		// back to the caller.
		Thread other=new Thread(delegate(){using(LauncherInstance instance=new LauncherInstance(folder))acquired=instance.Acquired;});
		other.Start();other.Join();return acquired;
	}
	[Fact]
	public void SecondLauncherForTheSameFolderWaitsForTheFirst(){
		string folder=Folder();
		using(LauncherInstance first=new LauncherInstance(folder)){
			Assert.True(first.Acquired);
			Assert.False(AcquiredElsewhere(folder));
		}
		Assert.True(AcquiredElsewhere(folder));
	}
}
