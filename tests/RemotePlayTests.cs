using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

public class RemotePlayTests:IClassFixture<RemoteServer>{
	private readonly RemoteServer server;
	public RemotePlayTests(RemoteServer server){this.server=server;}
	private string Profile(){return File.ReadAllText(server.File("account.bootstrap"),Encoding.GetEncoding(949)).Trim();}
	private Dictionary<string,object> Settings(){
		return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(server.File("client-connection.json")));
	}
	private static string Talk(string address,string bootstrap){
		using(TcpClient client=new TcpClient("127.0.0.1",int.Parse(address.Substring(address.LastIndexOf(':')+1)))){
			byte[] line=Encoding.ASCII.GetBytes(bootstrap+"\n");client.GetStream().Write(line,0,line.Length);
			return new StreamReader(client.GetStream()).ReadLine();
		}
	}
	[Fact]
	public void GatewayRelaysTheGamesDirectoryAndGameConnections(){
		using(RemoteGateway gateway=new RemoteGateway(Profile(),server.File("client-connection.json"))){
			Match directory=Regex.Match(gateway.Bootstrap,"^metp://(127\\.0\\.0\\.1:\\d+)/tet4;k3e:6=player&");
			Assert.True(directory.Success,gateway.Bootstrap);
			// Makes the same two hops as the game: the directory answers with a game server
			// address, and the game server, given the same bootstrap, greets the player named in
			// it.
			Assert.Equal("welcome player",Talk(Talk(directory.Groups[1].Value,gateway.Bootstrap),gateway.Bootstrap));
		}
	}
	[Fact]
	public void CertificateThatDoesNotMatchThePinFailsTheGateway(){
		// Sixty-four zeros form a well-formed fingerprint that the server's certificate does not
		// match, so the expected error is AuthenticationException rather than the
		// invalid-fingerprint message.
		Dictionary<string,object> settings=Settings();settings["certificate_sha256"]=new string('0',64);
		Assert.Throws<AuthenticationException>(() => new RemoteGateway(Profile(),settings));
	}
	[Theory]
	[InlineData("server_host","bad host!")]
	[InlineData("server_port",80)]
	[InlineData("certificate_sha256","abc")]
	public void InvalidSettingsAreRefused(string key,object value){
		Dictionary<string,object> settings=Settings();settings[key]=value;
		// All three bad values must give this same message.
		Assert.Equal("Invalid server hostname, IPv4 address or certificate fingerprint.",
			Assert.Throws<Exception>(() => new RemoteGateway(Profile(),settings)).Message);
	}
	[Theory]
	[InlineData("k8e:64=\\w+","k8e:64=ffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffff","Server rejected this account's connection file.")]
	[InlineData("k3e:6=","k3e:99=","Invalid bootstrap field length.")]
	[InlineData("k8e:64=\\w+","k8e:31=0123456789abcdef0123456789abcde","Reissue this account's connection file before remote use.")]
	public void BadAccountProfilesAreRefused(string pattern,string replacement,string message){
		string profile=Regex.Replace(Profile(),pattern,replacement);
		Assert.Equal(message,Assert.ThrowsAny<Exception>(() => new RemoteGateway(profile,Settings())).Message);
	}
}
