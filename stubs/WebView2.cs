// Stand-in for the Microsoft.Web.WebView2 package and runtime where they do not run: the members src/Feuerfunk.cs
// uses, handing the page to Debian's chromium (headless) over the DevTools protocol.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using D=System.Collections.Generic.Dictionary<string,object>;

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2PermissionKind { Microphone, Camera }
  public enum CoreWebView2PermissionState { Default, Allow, Deny }
  public class CoreWebView2EnvironmentOptions { internal string Arguments; public CoreWebView2EnvironmentOptions(string additionalBrowserArguments=null){Arguments=additionalBrowserArguments;} }
  /// <summary>
  /// Nothing reads these flags here, so unlike WebView2 they do not switch DevTools, the context
  /// menu or the status bar.
  /// </summary>
  public class CoreWebView2Settings { public bool AreDevToolsEnabled, AreDefaultContextMenusEnabled, IsStatusBarEnabled; }
  // One argument type serves every event.
  public class CoreWebView2EventArgs : EventArgs { public string Uri, Source, WebMessageAsJson; public bool Cancel, Handled, IsSuccess, SavesInProfile; public CoreWebView2PermissionKind PermissionKind; public CoreWebView2PermissionState State; }

  public class CoreWebView2Environment {
    internal Process Browser; internal string Address;
    public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder=null,string userDataFolder=null,CoreWebView2EnvironmentOptions options=null){
      var folder=browserExecutableFolder??Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
      var p=new Process{StartInfo=new ProcessStartInfo(folder==null?"chromium":Path.Combine(folder,"chromium"),
        "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0 --user-data-dir=\""
        +userDataFolder+"\" "+options?.Arguments+" "+Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")+" about:blank"){UseShellExecute=false,RedirectStandardError=true,RedirectStandardOutput=true}};
      // Chromium names its DevTools address on stderr, which is read to the end so that it never blocks.
      var address=new TaskCompletionSource<string>();
      // When chromium cannot start, CreateAsync fails with a plain Exception or the Process.Start
      // error, not with WebView2RuntimeNotFoundException as in WebView2.
      p.ErrorDataReceived+=(s,e)=>{var m=Regex.Match(e.Data??"","DevTools listening on ws://([^/]+)");if(m.Success)address.TrySetResult("http://"+m.Groups[1].Value);else if(e.Data==null)address.TrySetException(new Exception("chromium hat sich beendet."));};
      p.Start();p.BeginErrorReadLine();
      return new CoreWebView2Environment{Browser=p,Address=await address.Task};
    }
  }

  public class CoreWebView2 {
    // window.chrome.webview for the page, and getUserMedia asking the host (PermissionRequested) for what is not granted.
    const string Script=@"(()=>{let t=new EventTarget(),q=[],w=window.chrome=window.chrome||{},md=navigator.mediaDevices,g=md&&md.getUserMedia.bind(md);
w.webview={postMessage:m=>__ffpost(JSON.stringify(m)),addEventListener:(n,f)=>t.addEventListener(n,f),
 _m:d=>t.dispatchEvent(new MessageEvent('message',{data:d})),_p:()=>q.shift()()};
if(g)md.getUserMedia=async c=>{for(let k of['microphone','camera'])if(c[k=='camera'?'video':'audio']&&(await navigator.permissions.query({name:k})).state!='granted')await new Promise(r=>{q.push(r);__ffperm(k)});return g(c)}})()";
    internal readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
    readonly ClientWebSocket socket=new ClientWebSocket();
    readonly ConcurrentDictionary<int,TaskCompletionSource<D>> calls=new ConcurrentDictionary<int,TaskCompletionSource<D>>();
    int next; bool loading; string frame, address; internal string Url="about:blank"; internal WinForms.WebView2 View;
    public CoreWebView2Settings Settings{get;}=new CoreWebView2Settings();
    /// <summary>
    /// Profile is the same object here, where WebView2 returns a separate CoreWebView2Profile.
    /// </summary>
    public CoreWebView2 Profile{get{return this;}}
    public event EventHandler<CoreWebView2EventArgs> NavigationStarting, NavigationCompleted, WebMessageReceived, NewWindowRequested, PermissionRequested, ProcessFailed;
    CoreWebView2EventArgs Raise(EventHandler<CoreWebView2EventArgs> handler,CoreWebView2EventArgs e){handler?.Invoke(this,e);return e;}

    async Task<D[]> Targets(){return Json.Deserialize<D[]>(await new WebClient().DownloadStringTaskAsync(address+"/json/list"));}
    internal async Task Connect(string address){
      this.address=address;var page=(await Targets()).First(t=>(string)t["type"]=="page");frame=(string)page["id"];
      await socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]),CancellationToken.None);
      new Thread(Receive){IsBackground=true}.Start();
      foreach(var d in new[]{"Page","Runtime","Inspector"})Send(d+".enable");
      foreach(var b in new[]{"__ffpost","__ffperm"})Send("Runtime.addBinding",new{name=b});
      Send("Page.addScriptToEvaluateOnNewDocument",new{source=Script});
      // Page loads pause before the request, for NavigationStarting.
      Send("Fetch.enable",new{patterns=new[]{new{resourceType="Document"}}});
      await Send("Page.startScreencast",new{format="jpeg"});
    }
    void Receive(){
      var buffer=new byte[1<<16];var message=new MemoryStream();TaskCompletionSource<D> call;
      try{for(;;){
        var r=socket.ReceiveAsync(new ArraySegment<byte>(buffer),CancellationToken.None).Result;message.Write(buffer,0,r.Count);if(!r.EndOfMessage)continue;
        var m=Json.Deserialize<D>(Encoding.UTF8.GetString(message.ToArray()));message.SetLength(0);
        if(!m.ContainsKey("id"))View.BeginInvoke((Action)(()=>On((string)m["method"],(D)m["params"])));
        else if(calls.TryRemove((int)m["id"],out call))if(m.ContainsKey("error"))call.SetException(new Exception(Json.Serialize(m["error"])));else call.SetResult((D)m["result"]);
      }}catch{}
    }
    // A WebSocket takes one send at a time.
    internal Task<D> Send(string method,object parameters=null){
      var id=Interlocked.Increment(ref next);var call=calls[id]=new TaskCompletionSource<D>();
      lock(socket)socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(Json.Serialize(new{id,method,@params=parameters??new{}}))),WebSocketMessageType.Text,true,CancellationToken.None).Wait();return call.Task;
    }
    // Calls under way, such as a last release message, reach the page before chromium ends.
    internal void Flush(){try{Task.WaitAll(calls.Values.Select(c=>(Task)c.Task).ToArray(),1000);}catch{}}
    public Task SetPermissionStateAsync(CoreWebView2PermissionKind kind,string origin,CoreWebView2PermissionState state){return Send("Browser.setPermission",new{permission=new{name=kind.ToString().ToLower()},origin,setting=new[]{"prompt","granted","denied"}[(int)state]});}
    public void PostWebMessageAsJson(string webMessageAsJson){Send("Runtime.evaluate",new{expression="chrome.webview._m("+webMessageAsJson+")"});}
    void Completed(bool success){loading=false;Raise(NavigationCompleted,new CoreWebView2EventArgs{IsSuccess=success});}

    async void On(string method,D p){
      switch(method){
        // A failed load shows chromium's error page, which names the address it could not reach.
        case "Page.frameNavigated":{var f=(D)p["frame"];if(f.ContainsKey("parentId"))break;Url=(string)f["url"];if(loading&&f.ContainsKey("unreachableUrl"))Completed(false);break;}
        case "Page.screencastFrame":View.Show(Convert.FromBase64String((string)p["data"]));Send("Page.screencastFrameAck",new{sessionId=p["sessionId"]});break;
        case "Page.loadEventFired":if(loading)Completed(true);break;
        case "Inspector.targetCrashed":Raise(ProcessFailed,new CoreWebView2EventArgs());break;
        case "Fetch.requestPaused":{
          var e=new CoreWebView2EventArgs{Uri=(string)((D)p["request"])["url"]};
          if((string)p["frameId"]==frame)loading=!Raise(NavigationStarting,e).Cancel;
          if(e.Cancel)Send("Fetch.failRequest",new{requestId=p["requestId"],errorReason="Aborted"});else Send("Fetch.continueRequest",new{requestId=p["requestId"]});
          break;
        }
        case "Page.windowOpen":
          // A request left unhandled does nothing here, whereas WebView2 opens the page in a popup
          // window of its own.
          if(!Raise(NewWindowRequested,new CoreWebView2EventArgs{Uri=(string)p["url"]}).Handled)break;
          await Task.Delay(500); // the new page is listed a moment after this event
          foreach(var t in await Targets())if((string)t["type"]=="page"&&(string)t["id"]!=frame)await new WebClient().DownloadStringTaskAsync(address+"/json/close/"+t["id"]);
          break;
        case "Runtime.bindingCalled":{
          if((string)p["name"]=="__ffpost"){Raise(WebMessageReceived,new CoreWebView2EventArgs{Source=Url,WebMessageAsJson=(string)p["payload"]});break;}
          var e=Raise(PermissionRequested,new CoreWebView2EventArgs{Uri=Url,PermissionKind=(string)p["payload"]=="camera"?CoreWebView2PermissionKind.Camera:CoreWebView2PermissionKind.Microphone});
          if(e.State!=CoreWebView2PermissionState.Default)await SetPermissionStateAsync(e.PermissionKind,new Uri(Url).GetLeftPart(UriPartial.Authority),e.State);
          Send("Runtime.evaluate",new{expression="chrome.webview._p()"});break;
        }
      }
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  using Core;
  public class WebView2 : Control {
    CoreWebView2Environment environment; Image frame;
    public CoreWebView2 CoreWebView2{get;private set;}
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment){
      this.environment=environment;var core=new CoreWebView2{View=this};await core.Connect(environment.Address);CoreWebView2=core;OnResize(null);
    }
    public Uri Source{get{return CoreWebView2==null?null:new Uri(CoreWebView2.Url);}set{CoreWebView2.Send("Page.navigate",new{url=value.ToString()});}}
    public void Reload(){CoreWebView2.Send("Page.reload");}
    public async Task<string> ExecuteScriptAsync(string javaScript){
      var r=(D)(await CoreWebView2.Send("Runtime.evaluate",new{expression=javaScript,returnByValue=true}))["result"];return r.ContainsKey("value")?CoreWebView2.Json.Serialize(r["value"]):"null";
    }
    internal void Show(byte[] jpeg){frame?.Dispose();frame=Image.FromStream(new MemoryStream(jpeg));Invalidate();}
    protected override void OnPaint(PaintEventArgs e){if(frame!=null)e.Graphics.DrawImage(frame,0,0,frame.Width,frame.Height);}
    // The page's viewport follows the control, so frames are drawn and clicks land 1:1.
    protected override void OnResize(EventArgs e){base.OnResize(e);CoreWebView2?.Send("Emulation.setDeviceMetricsOverride",new{width=Width,height=Height,deviceScaleFactor=1,mobile=false});}
    protected override void OnMouseDown(MouseEventArgs e){Focus();Mouse("mousePressed",e);}
    protected override void OnMouseUp(MouseEventArgs e){Mouse("mouseReleased",e);}
    /// <summary>
    /// Only left-button presses and releases are passed on, with no moves, wheel or other buttons,
    /// where WebView2 forwards all mouse input to the page.
    /// </summary>
    void Mouse(string type,MouseEventArgs e){if(CoreWebView2!=null&&e.Button==MouseButtons.Left)CoreWebView2.Send("Input.dispatchMouseEvent",new{type,x=e.X,y=e.Y,button="left",clickCount=1});}
    /// <summary>
    /// Only printable characters reach the page, as inserted text; Enter, Tab and other control
    /// characters are dropped, unlike in WebView2.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e){if(CoreWebView2!=null&&e.KeyChar>=' ')CoreWebView2.Send("Input.insertText",new{text=e.KeyChar.ToString()});}
    protected override void Dispose(bool disposing){if(environment!=null){CoreWebView2?.Flush();try{environment.Browser.Kill();}catch{}}base.Dispose(disposing);}
  }
}
