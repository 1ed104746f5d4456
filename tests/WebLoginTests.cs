using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class WebLoginTests:IClassFixture<RemoteServer>{
	private readonly PortalClient api;
	public WebLoginTests(RemoteServer server){api=new PortalClient(server.File("launcher-login.json"));}
	private static Dictionary<string,object> Account(string password){
		return new Dictionary<string,object>{{"id","tester"},{"password",password}};
	}
	[Fact]
	public void LoginSessionDrivesTheGatewayAndLogsOutWhenDisposed(){
		string bootstrap;Dictionary<string,object> connection;
		using(WebLoginSession session=new WebLoginSession(api,api.Call("login",Account("tetris1234")))){
			bootstrap=session.Bootstrap;connection=session.Connection;
			using(RemoteGateway gateway=new RemoteGateway(bootstrap,connection))Assert.StartsWith("metp://127.0.0.1:",gateway.Bootstrap);
		}
		// After the session is disposed, the server refuses the same bootstrap and connection, and
		// that refusal is how the test sees the logout.
		Assert.Equal("Server rejected this account's connection file.",Assert.Throws<IOException>(() => new RemoteGateway(bootstrap,connection)).Message);
	}
	[Fact]
	public void ErrorAnswerReachesTheCaller(){
		// The site's own error text must come back as the exception message, unchanged.
		Assert.Equal("아이디 또는 비밀번호가 올바르지 않습니다.",Assert.Throws<Exception>(() => api.Call("login",Account("wrong-password"))).Message);
	}
	[Theory]
	[InlineData("https://example.com/",true)]
	[InlineData("http://127.0.0.1:8080/",true)]
	[InlineData("http://localhost/",true)]
	[InlineData("http://example.com/",false)]
	[InlineData("https://user@example.com/",false)]
	[InlineData("https://example.com/?page=1",false)]
	[InlineData("https://example.com/#join",false)]
	[InlineData("https://example.com/login/",false)]
	public void OriginMustBeHttpsOrLocalHttpWithNothingElse(string address,bool valid){
		if(valid)Assert.Equal(address,PortalClient.ValidateOrigin(address).AbsoluteUri);
		else Assert.Throws<Exception>(() => PortalClient.ValidateOrigin(address));
	}
	[Theory]
	[InlineData("ok",null)]
	[InlineData("bootstrap",null)]
	[InlineData("connection",null)]
	[InlineData("member",null)]
	[InlineData("ticket","0123456789abcdef0123456789abcde")]
	public void IncompleteAnswerIsRefused(string key,string value){
		// Starts from a complete answer with a 32-character ticket. Each row either removes one
		// field or shortens the ticket to 31 characters, and every row must give the same message.
		Dictionary<string,object> answer=new Dictionary<string,object>{{"ok",true},{"bootstrap","metp://127.0.0.1:1/"},
			{"connection",new Dictionary<string,object>()},{"member","tester"},{"ticket","0123456789abcdef0123456789abcdef"}};
		if(value==null)answer.Remove(key);else answer[key]=value;
		Assert.Equal("게임 접속 정보를 받지 못했습니다.",Assert.Throws<Exception>(() => new WebLoginSession(api,answer)).Message);
	}
}
