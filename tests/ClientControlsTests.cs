/*
 * Checks the controls compiler and the Prepare step that keeps controls.json and
 * controls.runtime.bin in a client folder, with each test working from DefaultJson plus one text
 * substitution. The compiled bytes are read two ways: as little-endian integers in a header, and
 * as one byte per scan code in a table that starts at Map.
 */
using System;
using System.IO;
using Xunit;

public class ClientControlsTests {
	/// <summary>
	/// Offset of the scan-code table in the compiled bytes, so compiled[Map+code] is the action
	/// byte for that scan code.
	/// </summary>
	private const int Map=16;
	[Fact]
	public void PrepareWritesTheDefaultFileAndRecompilesAfterAChange(){
		string client=LauncherTests.Folder();
		ClientControls.Prepare(client);
		Assert.Equal(ClientControls.DefaultJson,File.ReadAllText(Path.Combine(client,"controls.json")));
		string runtime=Path.Combine(client,"controls.runtime.bin");
		Assert.Equal(ClientControls.Compile(ClientControls.DefaultJson),File.ReadAllBytes(runtime));
		// Turning "enabled" off must change the runtime file on the next Prepare, which shows as 0
		// at offset 4.
		File.WriteAllText(Path.Combine(client,"controls.json"),ClientControls.DefaultJson.Replace("\"enabled\": true","\"enabled\": false"));
		ClientControls.Prepare(client);
		Assert.Equal(0,BitConverter.ToInt32(File.ReadAllBytes(runtime),4));
	}
	[Fact]
	public void ActionsLandOnTheirKeysScanCodes(){
		byte[] compiled=ClientControls.Compile(ClientControls.DefaultJson);
		Assert.Equal(276,compiled.Length);
		Assert.Equal(145,BitConverter.ToInt32(compiled,8));
		Assert.Equal(0x01,compiled[Map+0xcb]);
		Assert.Equal(0x07,compiled[Map+0x2d]);
		// The default leaves 0xff at scan code 0x02, one of the reserved keys that the next test
		// expects cleared to 0 once item_target_1 has a key.
		Assert.Equal(0xff,compiled[Map+0x02]);
	}
	[Fact]
	public void ItemTargetActionTakesOverItsReservedKeys(){
		byte[] compiled=ClientControls.Compile(ClientControls.DefaultJson.Replace("\"keys\": {","\"keys\": {\"item_target_1\": [\"A\"],"));
		Assert.Equal(0x09,compiled[Map+0x1e]);
		Assert.Equal(0,compiled[Map+0x02]);
		Assert.Equal(0,compiled[Map+0x10]);
	}
	[Theory]
	[InlineData("\"left\": [","\"jump\": [","Unknown action: jump")]
	[InlineData("[\"Space\"]","[\"F13\"]","Unsupported key: F13")]
	[InlineData("[\"Space\"]","[\"Left\"]","Duplicate key Left (left, hard_drop).")]
	[InlineData("\"hold\": [\"LShift\", \"RShift\", \"C\"]","\"use_item\": [\"C\"]","Missing action: hold")]
	[InlineData("\"das_ms\": 145","\"das_ms\": 1001","das_ms must be an integer from 0 to 1000.")]
	[InlineData(ClientControls.DefaultJson,"[1]","Invalid JSON syntax.")]
	public void BadSettingsAreReported(string from,string to,string message){
		// Every row's message is expected with the "controls.json: " prefix, and the last row
		// replaces the whole default with "[1]".
		Exception error=Assert.Throws<Exception>(() => ClientControls.Compile(ClientControls.DefaultJson.Replace(from,to)));
		Assert.Equal("controls.json: "+message,error.Message);
	}
}
