/*
 * Hosts a WebView2 radio page inside a WinForms window and turns a system-wide hotkey into
 * push-to-talk messages for that page. On Shown, saved settings are loaded, the hotkey is
 * registered and WebView2 is started. WndProc turns a hotkey press into the desired flag, but only
 * after the page has reported ready through its state messages. A 40 ms timer polls the keys to
 * detect release and posts feuerfunk-ptt messages to the page. With --self-test, the app uses a
 * loopback server and fake media, logs in, simulates a press, and writes a JSON report before
 * closing.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

class Feuerfunk : Form {
  [DllImport("user32.dll", SetLastError=true)] static extern bool RegisterHotKey(IntPtr hwnd,int id,uint modifiers,uint key);
  [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd,int id);
  [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);

  readonly WebView2 browser = new WebView2();
  readonly ComboBox keys = new ComboBox();
  readonly CheckBox ctrl=new CheckBox(), alt=new CheckBox(), shift=new CheckBox(), active=new CheckBox();
  readonly Label status=new Label(), hint=new Label();
  readonly Timer timer=new Timer();
  readonly JavaScriptSerializer json=new JavaScriptSerializer();
  readonly string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Feuerfunk");
  readonly bool test; readonly string address;
  /// <summary>
  /// hotkeyId alternates between 1 and 2 so a new combination can be registered before the old one
  /// is freed. desired is the talk state the user wants, and sent is the last value posted to the
  /// page. ready comes from the page's own state messages.
  /// </summary>
  int hotkeyId=1; uint key=(uint)Keys.F8, mods=0; bool registered, ready, desired, sent, initialized, testHeld, testLogin;
  /// <summary>
  /// lastSend paces the 400 ms resend while talking; started marks the press so Tick can cap a
  /// transmission at 58 seconds.
  /// </summary>
  DateTime lastSend=DateTime.MinValue, started;

  public Feuerfunk(bool selftest){
    test=selftest;
    address=test?"http://127.0.0.1:14321/feuerfunk/":"https://funk.example/feuerfunk/";
    Text="Feuerfunk – Windows"; Width=1350; Height=920; MinimumSize=new Size(820,650); StartPosition=FormStartPosition.CenterScreen;
    BackColor=Color.FromArgb(14,20,26); ForeColor=Color.White; Font=new Font("Segoe UI",10); AutoScaleMode=AutoScaleMode.Dpi;
    // A missing or unreadable icon file is ignored and the default icon stays.
    try{Icon=new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Feuerfunk.ico"));}catch{}
    var tools=new FlowLayoutPanel{Dock=DockStyle.Top,Height=108,Padding=new Padding(12),BackColor=Color.FromArgb(24,33,42),WrapContents=true};
    tools.Controls.Add(new Label{Text="Globale Sprechtaste:",AutoSize=true,Margin=new Padding(0,7,8,0)});
    keys.DropDownStyle=ComboBoxStyle.DropDownList; keys.Width=100;
    // Every entry here and below is a Keys member name, which ApplyHotkey relies on when it parses
    // the selection with Enum.Parse.
    for(int i=1;i<=11;i++)keys.Items.Add("F"+i);
    foreach(var k in new[]{"Pause","Insert","Home","End","PageUp","PageDown","Space"})keys.Items.Add(k);
    for(char c='A';c<='Z';c++)keys.Items.Add(c.ToString());
    keys.SelectedItem="F8"; ctrl.Text="Strg"; alt.Text="Alt"; shift.Text="Umschalt";
    foreach(var cb in new[]{ctrl,alt,shift}){cb.AutoSize=true;cb.Margin=new Padding(8,6,0,0);}
    var apply=new Button{Text="Übernehmen",AutoSize=true,BackColor=Color.FromArgb(52,64,76),FlatStyle=FlatStyle.Flat};
    apply.Click+=(s,e)=>ApplyHotkey();
    active.Text="Hotkey aktiv";active.AutoSize=true;active.Margin=new Padding(12,6,6,0);active.Checked=true;
    // Switching off cancels any talking and frees the registration; switching on goes through
    // ApplyHotkey again.
    active.CheckedChanged+=(s,e)=>{desired=false;if(active.Checked)ApplyHotkey();else{if(registered)UnregisterHotKey(Handle,hotkeyId);registered=false;hint.Text="Globale Sprechtaste ausgeschaltet.";}};
    var mic=new Button{Text="Mikrofon freigeben",AutoSize=true,BackColor=Color.FromArgb(52,64,76),FlatStyle=FlatStyle.Flat};
    mic.Click+=async(s,e)=>await GrantMicrophone();
    var reload=new Button{Text="Neu laden",AutoSize=true,BackColor=Color.FromArgb(52,64,76),FlatStyle=FlatStyle.Flat};
    // Talking is cancelled first; the reload only runs once WebView2 exists.
    reload.Click+=(s,e)=>{desired=false;if(initialized)browser.Reload();};
    tools.Controls.Add(keys);tools.Controls.Add(ctrl);tools.Controls.Add(alt);tools.Controls.Add(shift);tools.Controls.Add(apply);tools.Controls.Add(active);tools.Controls.Add(mic);tools.Controls.Add(reload);
    tools.SetFlowBreak(reload,true);
    hint.AutoSize=true;hint.Margin=new Padding(0,10,0,0);hint.Text="Im Funkgerät anmelden und Funk aktivieren. Taste im Spiel gedrückt halten.";
    tools.Controls.Add(hint);
    status.Dock=DockStyle.Bottom;status.Height=32;status.Padding=new Padding(12,6,0,0);status.Text="Feuerfunk wird geladen …";
    browser.Dock=DockStyle.Fill;
    Controls.Add(browser);Controls.Add(tools);Controls.Add(status);
    // The order matters: ApplyHotkey needs the window handle, which exists by Shown. In test mode
    // Ctrl+Shift+F11 overrides any saved combination.
    Shown+=async(s,e)=>{LoadSettings();if(test){keys.SelectedItem="F11";ctrl.Checked=true;shift.Checked=true;}ApplyHotkey();await Initialize();};
    // The timer runs from construction, but Tick does nothing before WebView2 is initialized.
    timer.Interval=40;timer.Tick+=(s,e)=>Tick();timer.Start();
  }

  /// <summary>
  /// Accepts only absolute URIs with the same scheme, host and port as address and a path under
  /// /feuerfunk/. For example, the same host over a different scheme, or a path of /other/, returns
  /// false, as does an empty string.
  /// </summary>
  bool Trusted(string value){Uri u,b=new Uri(address);return Uri.TryCreate(value,UriKind.Absolute,out u)&&u.Scheme==b.Scheme&&u.Host==b.Host&&u.Port==b.Port&&u.AbsolutePath.StartsWith("/feuerfunk/",StringComparison.Ordinal);}

  async Task Initialize(){
    try{
      Directory.CreateDirectory(folder);
      // These Chromium flags keep timers and rendering running while the window is minimized or
      // covered. The test adds a fake microphone, auto-accepted media prompts and unrestricted
      // autoplay.
      var options=new CoreWebView2EnvironmentOptions("--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows"+(test?" --use-fake-ui-for-media-stream --use-fake-device-for-media-stream --autoplay-policy=no-user-gesture-required":""));
      // Each test run gets a fresh temporary profile; normal runs keep cookies and permissions in
      // the Browser folder.
      var environment=await CoreWebView2Environment.CreateAsync(null,test?Path.Combine(Path.GetTempPath(),"Feuerfunk-Test-"+Guid.NewGuid().ToString("N")):Path.Combine(folder,"Browser"),options);
      await browser.EnsureCoreWebView2Async(environment);
      initialized=true;
      browser.CoreWebView2.Settings.AreDevToolsEnabled=test;
      browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;
      browser.CoreWebView2.Settings.IsStatusBarEnabled=false;
      // Untrusted navigations are cancelled. Any allowed navigation drops ready and desired, so
      // the new page must report ready again before the hotkey works.
      browser.CoreWebView2.NavigationStarting+=(s,e)=>{if(!Trusted(e.Uri)){e.Cancel=true;status.Text="Externe Adresse wurde blockiert.";return;}desired=false;ready=false;};
      // Marking the request handled without supplying a window means no popup opens.
      browser.CoreWebView2.NewWindowRequested+=(s,e)=>e.Handled=true;
      // Only microphone requests from trusted pages are allowed; every other permission is denied,
      // and both decisions are stored in the profile.
      browser.CoreWebView2.PermissionRequested+=(s,e)=>{e.SavesInProfile=true;e.State=Trusted(e.Uri)&&e.PermissionKind==CoreWebView2PermissionKind.Microphone?CoreWebView2PermissionState.Allow:CoreWebView2PermissionState.Deny;};
      // ready and talk are required: a missing talk field throws after ready was already set, and
      // the status text then stays unchanged. The optional flags default to false, except
      // vehicleReady, which defaults to true. The status picks the first matching case, so
      // {ready:false, online:true, micReady:true} with no audioRunning shows the sound prompt.
      browser.CoreWebView2.WebMessageReceived+=(s,e)=>{if(!Trusted(e.Source))return;try{var m=json.Deserialize<Dictionary<string,object>>(e.WebMessageAsJson);if(!m.ContainsKey("type")||(string)m["type"]!="feuerfunk-state")return;ready=(bool)m["ready"];if(!ready)desired=false;bool online=m.ContainsKey("online")&&(bool)m["online"],mic=m.ContainsKey("micReady")&&(bool)m["micReady"],audio=m.ContainsKey("audioRunning")&&(bool)m["audioRunning"],vehicle=!m.ContainsKey("vehicleReady")||(bool)m["vehicleReady"];status.Text=(bool)m["talk"]?"SENDEN – Taste loslassen zum Beenden":ready?"Funk bereit – globale Sprechtaste funktioniert auch im Hintergrund":!online?"Hotkey wartet: Keine Verbindung zum Funkserver.":!mic?"Hotkey wartet: Bitte zuerst Funk aktivieren und Mikrofon erlauben.":!audio?"Hotkey wartet: Bitte Ton testen / einschalten drücken.":!vehicle?"Hotkey wartet: Bitte im Funkgerät ein Fahrzeug auswählen.":"Hotkey wartet: Funk ist noch nicht bereit.";}catch{}};
      browser.CoreWebView2.ProcessFailed+=(s,e)=>{ready=false;desired=false;status.Text="Funkansicht unterbrochen. Bitte Neu laden drücken.";};
      browser.CoreWebView2.NavigationCompleted+=async(s,e)=>{
        if(!e.IsSuccess){status.Text="Server nicht erreichbar. Bitte Neu laden drücken.";return;}
        // In the self-test, the first completed load runs SelfTest, which logs in and reloads;
        // that reload's completion then runs FinishTest.
        if(test){if(testLogin)await FinishTest();else await SelfTest();}
      };
      // The microphone is pre-granted for the origin (scheme, host and port) before the first
      // navigation.
      await browser.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone,new Uri(address).GetLeftPart(UriPartial.Authority),CoreWebView2PermissionState.Allow);
      browser.Source=new Uri(address);
    }catch(Exception ex){
      status.Text="Windows-Komponente konnte nicht starten.";
      // In the self-test, a startup failure is written to the report and the window closes;
      // otherwise the user may open the WebView2 download page.
      if(test){Report(false,ex.ToString());Close();} else if(MessageBox.Show(this,"Feuerfunk benötigt Microsoft Edge WebView2.\n\n"+ex.Message+"\n\nMicrosoft-Downloadseite öffnen?","Feuerfunk",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)Process.Start("https://developer.microsoft.com/microsoft-edge/webview2/");
    }
  }

  async Task GrantMicrophone(){
    if(!initialized)return;
    try{
      await browser.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone,new Uri(address).GetLeftPart(UriPartial.Authority),CoreWebView2PermissionState.Allow);
      // The page is reloaded so it can request the microphone again with the new permission.
      status.Text="Mikrofon ist für Feuerfunk freigegeben.";desired=false;browser.Reload();
    }catch(Exception ex){MessageBox.Show(this,"Die Mikrofonfreigabe konnte nicht gesetzt werden. Prüfe in Windows unter Datenschutz > Mikrofon, ob Desktop-Apps zugreifen dürfen.\n\n"+ex.Message,"Mikrofon",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  }

  void LoadSettings(){
    if(test)return;
    // hotkey.txt holds four lines: key name, then "1" or "0" for Ctrl, Alt and Shift. A wrong line
    // count, an unknown key or a missing file leaves the controls unchanged.
    try{var v=File.ReadAllLines(Path.Combine(folder,"hotkey.txt"));if(v.Length==4&&keys.Items.Contains(v[0])){keys.SelectedItem=v[0];ctrl.Checked=v[1]=="1";alt.Checked=v[2]=="1";shift.Checked=v[3]=="1";}}catch{}
  }

  void ApplyHotkey(){
    if(!IsHandleCreated)return;
    desired=false;
    if(!active.Checked)return;
    // The bits follow the Win32 modifiers Alt=1, Ctrl=2, Shift=4, so Ctrl+Shift+F11 gives m=6.
    Keys k=(Keys)Enum.Parse(typeof(Keys),(string)keys.SelectedItem);uint vk=(uint)k;uint m=(uint)((ctrl.Checked?2:0)|(alt.Checked?1:0)|(shift.Checked?4:0));
    // Letters need Ctrl or Alt (m&3); Shift alone is rejected.
    if(k>=Keys.A&&k<=Keys.Z&&(m&3)==0){hint.Text="Für Buchstaben bitte zusätzlich Strg oder Alt wählen.";return;}
    if(registered&&key==vk&&mods==m){hint.Text="Aktiv: "+KeyLabel()+" · Gedrückt halten = sprechen";return;}
    int next=hotkeyId==1?2:1;
    // The new ID is registered while the old one is still held, so on failure the previous hotkey
    // stays active. 0x4000 is MOD_NOREPEAT, which sends one WM_HOTKEY per press.
    if(!RegisterHotKey(Handle,next,m|0x4000,vk)){hint.Text="Taste bereits belegt. Bitte eine andere Kombination wählen.";return;}
    if(registered)UnregisterHotKey(Handle,hotkeyId);
    hotkeyId=next;registered=true;key=vk;mods=m;hint.Text="Aktiv: "+KeyLabel()+" · Gedrückt halten = sprechen";
    // Settings are saved only after a successful registration, and never in test mode.
    if(!test)try{Directory.CreateDirectory(folder);File.WriteAllLines(Path.Combine(folder,"hotkey.txt"),new[]{(string)keys.SelectedItem,ctrl.Checked?"1":"0",alt.Checked?"1":"0",shift.Checked?"1":"0"});}catch{}
  }

  string KeyLabel(){return ((mods&2)>0?"Strg + ":"")+((mods&1)>0?"Alt + ":"")+((mods&4)>0?"Umschalt + ":"")+((Keys)key).ToString();}

  /// <summary>
  /// 0x0312 is WM_HOTKEY. A press starts talking only while the hotkey is active, not already
  /// talking and the page is ready.
  /// </summary>
  protected override void WndProc(ref Message m){if(m.Msg==0x0312&&m.WParam.ToInt32()==hotkeyId){if(active.Checked&&!desired)if(ready){desired=true;started=DateTime.UtcNow;}else hint.Text="Hotkey erkannt: "+KeyLabel()+" · Funk ist noch nicht bereit";}base.WndProc(ref m);}
  /// <summary>
  /// GetAsyncKeyState sets the high bit while the key is physically down.
  /// </summary>
  bool Down(int k){return (GetAsyncKeyState(k)&0x8000)!=0;}
  void Tick(){
    // WM_HOTKEY only reports the press, so release is found by polling every 40 ms. Letting go of
    // the key or any chosen Ctrl, Alt or Shift ends talking. testHeld skips
    // this check because the self-test presses no real key.
    if(desired&&!testHeld&&(!Down((int)key)||((mods&2)>0&&!Down((int)Keys.ControlKey))||((mods&1)>0&&!Down((int)Keys.Menu))||((mods&4)>0&&!Down((int)Keys.ShiftKey))))desired=false;
    // A transmission is ended after 58 seconds even if the key is still held.
    if(desired&&(DateTime.UtcNow-started).TotalSeconds>58)desired=false;
    // Nothing is posted until WebView2 exists and the current page is trusted.
    if(!initialized||!Trusted(browser.Source==null?"":browser.Source.ToString()))return;
    // A message is sent on every change, and true is resent every 400 ms while held. For example,
    // a press posts true at once and again after 400 ms; a release posts false once, after which
    // sent equals desired and nothing more is sent. A failed post cancels talking.
    if(desired!=sent||(desired&&(DateTime.UtcNow-lastSend).TotalMilliseconds>400)){try{browser.CoreWebView2.PostWebMessageAsJson("{\"type\":\"feuerfunk-ptt\",\"pressed\":"+(desired?"true":"false")+"}");sent=desired;lastSend=DateTime.UtcNow;}catch{desired=false;}}
  }
  /// <summary>
  /// Tick runs once with desired cleared, so the page gets a release before the timer and hotkey
  /// are shut down.
  /// </summary>
  protected override void OnFormClosing(FormClosingEventArgs e){desired=false;Tick();timer.Stop();if(registered)UnregisterHotKey(Handle,hotkeyId);base.OnFormClosing(e);}

  async Task WaitScript(string condition){
    // ExecuteScriptAsync returns JSON, so a boolean result reads "true". There are 150 tries 100
    // ms apart, about 15 seconds plus script time.
    for(int i=0;i<150;i++){
      if(await browser.ExecuteScriptAsync(condition)=="true")return;
      await Task.Delay(100);
    }
    throw new Exception("Testzeit überschritten: "+condition);
  }
  async Task SelfTest(){try{if(!registered)throw new Exception("Globale Tastenkombination nicht registriert");
    string password=Environment.GetEnvironmentVariable("FEUERFUNK_TEST_PASSWORD");
    // The password from the environment is JSON-serialized, so it arrives as a quoted string, or
    // null if unset; the page is reloaded after the request settles.
    await browser.ExecuteScriptAsync("fetch('/feuerfunk/api/login',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({username:'admin',password:"+json.Serialize(password)+"})}).then(()=>location.reload())");
    testLogin=true;
  }catch(Exception ex){Report(false,ex.ToString());Close();}}
  async Task FinishTest(){try{
    await WaitScript("!!document.getElementById('tab-dispatch')");
    await browser.ExecuteScriptAsync("document.getElementById('tab-dispatch').click()");
    await WaitScript("!!Array.from(document.querySelectorAll('button')).find(b=>b.textContent==='Funk aktivieren')");
    await browser.ExecuteScriptAsync("Array.from(document.querySelectorAll('button')).find(b=>b.textContent==='Funk aktivieren').click()");
    await WaitScript("!!Array.from(document.querySelectorAll('button')).find(b=>b.textContent.includes('Gedrückt halten zum Sprechen'))");
    // testHeld stops Tick from ending the press, since no real key is down.
    testHeld=true;
    var d=Message.Create(Handle,0x0312,new IntPtr(hotkeyId),IntPtr.Zero);
    WndProc(ref d);
    // The window is minimized so the test checks that sending continues in the background.
    WindowState=FormWindowState.Minimized;
    await WaitScript("document.querySelector('.radio-display').classList.contains('transmitting')");
    // The 3.3 s wait spans several 400 ms resends before transmission is checked again.
    await Task.Delay(3300);
    await WaitScript("document.querySelector('.radio-display').classList.contains('transmitting')");
    testHeld=false;
    desired=false;
    // Calling Tick directly posts the release at once instead of waiting for the timer.
    Tick();
    await WaitScript("!document.querySelector('.radio-display').classList.contains('transmitting')");
    Report(true,"WebView geladen; Anmeldung; Mikrofon; Hotkey-Nachricht; minimiertes Fenster sendet; Loslassen beendet.");
  }catch(Exception ex){Report(false,ex.ToString());}finally{Close();}}
  /// <summary>
  /// Without FEUERFUNK_TEST_REPORT, the report goes to test-report.json in the working directory.
  /// </summary>
  void Report(bool ok,string message){File.WriteAllText(Environment.GetEnvironmentVariable("FEUERFUNK_TEST_REPORT")??"test-report.json",json.Serialize(new{ok,message}));}

  [STAThread] static void Main(string[] args){
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    // The self-test runs only when the exact argument --self-test is present.
    using(var app=new Feuerfunk(args.Contains("--self-test")))Application.Run(app);
  }
}
