// Feuerfunk's jobs against stubs/funk.py: the self-test, then the form driven by its controls, xdotool and page script.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Checks run in order on one shared form and page, and each builds on the state the previous ones
/// left; every check adds to passed or failed, and Main turns failed into the exit code.
/// </summary>
class Test {
  const string Password="probe-7", Wait="Hotkey wartet: ";
  /// <summary>
  /// server is started in Main and killed in Run for the offline check; type is the Feuerfunk form
  /// class, reached by reflection.
  /// </summary>
  static int passed, failed; static Process server; static Type type; static Form form; static WebView2 browser; static Label status, hint;
  /// <summary>
  /// Every text the status line takes is recorded, so Shown also finds a message that was replaced
  /// before polling saw it.
  /// </summary>
  static readonly List<string> seen=new List<string>();
  const BindingFlags Private=BindingFlags.NonPublic|BindingFlags.Instance;

  static void Check(string name,bool ok){if(ok)passed++;else failed++;Console.WriteLine((ok?"ok ":"FEHLER ")+name);}
  static IEnumerable<Control> All(Control c){return c.Controls.Cast<Control>().SelectMany(k=>new[]{k}.Concat(All(k)));}
  /// <summary>
  /// First throws when nothing matches, which ends Run through the catch in Main as a failed check.
  /// </summary>
  static T Find<T>(string text=null,Form f=null) where T:Control{return All(f??form).OfType<T>().First(c=>text==null||c.Text==text);}
  static void Key(string keys){Process.Start("xdotool",keys).WaitForExit();}
  static Task<string> Js(string script){return browser.ExecuteScriptAsync(script);}
  /// <summary>
  /// Polls up to 150 times, 100 ms apart, so about 15 seconds; the script runs only once the
  /// condition holds, and its JSON result must be the literal true; a timeout returns false rather
  /// than throwing.
  /// </summary>
  static async Task<bool> Until(Func<bool> condition,string script="true"){
    for(int i=0;i<150;i++,await Task.Delay(100))if(condition()&&await Js(script)=="true")return true;return false;
  }
  static Task<bool> UntilJs(string script){return Until(()=>true,script);}
  static Task<bool> Shown(string text){return Until(()=>seen.Contains(text));}
  // Another X client holding a combination (1 Alt, 2 Ctrl) until killed; true if it got it.
  static bool Hold(int mods,int key,out Process holder){
    holder=Process.Start(new ProcessStartInfo("python3","-c \"import ctypes,time;print(ctypes.CDLL('build/libuser32.dll.so').RegisterHotKey(1,1,"+mods+","+key+"),flush=1);time.sleep(99)\""){UseShellExecute=false,RedirectStandardOutput=true});
    // The helper prints the RegisterHotKey result first, then sleeps, so it keeps the combination
    // until it is killed.
    return holder.StandardOutput.ReadLine()=="1";
  }
  static void Choose(string key,bool ctrl,bool alt){
    Find<ComboBox>().SelectedItem=key;Find<CheckBox>("Strg").Checked=ctrl;Find<CheckBox>("Alt").Checked=alt;Find<Button>("Übernehmen").PerformClick();
  }
  // The key a new form loads from hotkey.txt (written first if lines are given), "+Strg" with Ctrl.
  static string Restored(params string[] lines){
    // With no lines, this reads back whatever the form saved last; with lines, it replaces that
    // file first.
    if(lines.Length>0)File.WriteAllLines(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)+"/Feuerfunk/hotkey.txt",lines);
    using(var f=(Form)Activator.CreateInstance(type,new object[]{false})){
      type.GetMethod("LoadSettings",Private).Invoke(f,null);
      // The form's choice is read through a fresh instance, so it is disposed at once and the
      // running form's state is left alone.
      return Find<ComboBox>(null,f).SelectedItem+(Find<CheckBox>("Strg",f).Checked?"+Strg":"");
    }
  }

  static async Task Run(){
    // status is the form's first direct Label; hint is the last Label anywhere in the form other
    // than status.
    browser=Find<WebView2>();status=form.Controls.OfType<Label>().First();hint=All(form).OfType<Label>().Last(l=>l!=status);
    status.TextChanged+=(s,e)=>seen.Add(status.Text);
    // The result is ignored: a page that never shows its login fails the checks that follow
    // instead.
    await Until(()=>browser.CoreWebView2!=null,"!login.hidden");
    await Js("user.value='admin';password.value='"+Password+"';login.requestSubmit()");
    Check("Start: Funkansicht, Statuszeile folgt der Seite",form.Text=="Feuerfunk – Windows"&&await Shown(Wait+"Bitte zuerst Funk aktivieren und Mikrofon erlauben."));

    Choose("A",false,false);
    Check("Buchstabe ohne Strg/Alt abgelehnt",hint.Text.StartsWith("Für Buchstaben"));
    // Mods 3 is Alt and Ctrl together, so F5 with both is taken while the form tries to register
    // it; F8 is then expected to remain the active key.
    Process holder;Hold(3,0x74,out holder);Choose("F5",true,true);holder.Kill();Key("key F8");
    Check("Belegte Taste gemeldet, alte bleibt, vor Bereitschaft Hinweis",hint.Text.StartsWith("Taste bereits belegt")
      &&await Until(()=>hint.Text=="Hotkey erkannt: F8 · Funk ist noch nicht bereit","!talking"));
    Choose("F9",true,false);
    Check("Taste gespeichert, geladen, fehlerhafte Datei übergangen",Restored()=="F9+Strg"&&Restored("F3","1","0")=="F8");
    // While off, another client can take the key, so switching on is refused.
    var active=Find<CheckBox>("Hotkey aktiv");active.Checked=false;var freed=Hold(2,0x78,out holder);active.Checked=true;
    // Once the holder has exited, switching off and on again must take the key back.
    freed&=hint.Text.StartsWith("Taste bereits belegt");holder.Kill();holder.WaitForExit();active.Checked=false;active.Checked=true;
    Check("Hotkey aus gibt die Taste frei, an nimmt sie wieder",freed&&hint.Text=="Aktiv: Strg + F9 · Gedrückt halten = sprechen");

    // M records the pressed flag of every message the form posts to the page.
    await Js("document.getElementById('tab-dispatch').click();activate.click();M=[];chrome.webview.addEventListener('message',e=>M.push(e.data.pressed))");
    var ready=await Shown("Funk bereit – globale Sprechtaste funktioniert auch im Hintergrund");
    // Minimizing shows that the hotkey works without focus; the 2.5-second wait lets at least five
    // repeated pressed messages collect.
    form.WindowState=FormWindowState.Minimized;Key("keydown ctrl+F9");await UntilJs("talking");await Task.Delay(2500);
    Check("Bereit: gehaltene Taste sendet minimiert und wiederholt",ready&&seen.Contains("SENDEN – Taste loslassen zum Beenden")&&await Js("talking&&M.filter(p=>p).length>=5")=="true");
    var released="!talking&&M[M.length-1]===false";
    Key("keyup F9");var key=await UntilJs(released);
    // Releasing only Ctrl while F9 stays held must also end sending.
    Key("keyup ctrl");Key("keydown ctrl+F9");await UntilJs("talking");Key("keyup ctrl");
    Check("Loslassen der Taste oder von Strg beendet",key&&await UntilJs(released));
    // Moving the private started field 59 seconds back puts it past the limit, so sending should
    // end without any key release.
    Key("keyup F9");Key("keydown ctrl+F9");key=await UntilJs("talking");type.GetField("started",Private).SetValue(form,DateTime.UtcNow.AddSeconds(-59));
    Check("Senden endet nach 58 Sekunden",key&&await UntilJs(released));
    Key("keyup ctrl+F9");

    // The page's own reports are silenced, so only these reach the status line.
    await Js("P=chrome.webview.postMessage;chrome.webview.postMessage=()=>{}");
    // Each entry is the page state before the bar and the expected status text after it.
    bool all=true;var on="ready:false,talk:false,online:true,micReady:true";
    foreach(var s in new[]{on+"|Bitte Ton testen / einschalten drücken.",on+",audioRunning:true,vehicleReady:false|Bitte im Funkgerät ein Fahrzeug auswählen.",
      on+",audioRunning:true|Funk ist noch nicht bereit."}){seen.Clear();await Js("P({type:'feuerfunk-state',"+s.Split('|')[0]+"})");all&=await Shown(Wait+s.Split('|')[1]);}
    // A message of another type must leave the status line as the last state set it.
    await Js("P({type:'feuerfunk-info',ready:true,talk:true})");await Task.Delay(1000);
    Check("Statuszeile: Seitenzustände, fremde Nachricht übergangen",all&&status.Text==Wait+"Funk ist noch nicht bereit.");

    await Js("location.href='https://example.org/feuerfunk/'");
    // The page must stay on funk.example, the host that the browser arguments map to the local
    // server.
    Check("Externe Adresse blockiert",await Shown("Externe Adresse wurde blockiert.")&&await Js("location.host")=="\"funk.example\"");
    await Js("W=open('/feuerfunk/');navigator.mediaDevices.getUserMedia({video:true}).catch(e=>C=e.name)");
    // The page script stores the error name in C, and W is the opened window, which the form is
    // expected to have closed.
    Check("Neues Fenster geschlossen, Kamera abgelehnt",await UntilJs("W.closed&&window.C=='NotAllowedError'"));

    // X marks the current document, so its absence afterwards proves a reload.
    await Js("X=1");seen.Clear();Find<Button>("Mikrofon freigeben").PerformClick();
    Check("Mikrofon freigeben: Status, neu geladen",await Shown("Mikrofon ist für Feuerfunk freigegeben.")&&await UntilJs("document.readyState=='complete'&&!window.X"));
    server.Kill();server.WaitForExit();var offline=await Shown(Wait+"Keine Verbindung zum Funkserver.");seen.Clear();Find<Button>("Neu laden").PerformClick();
    Check("Ohne Server: keine Verbindung, Neu laden scheitert",offline&&await Shown("Server nicht erreichbar. Bitte Neu laden drücken."));
  }

  static bool SelfTest(string browserFolder,string result){
    // The self-test writes its result into the report file, which is only searched for the
    // expected JSON fragment.
    var report=Path.GetTempFileName();var start=new ProcessStartInfo("mono","build/Feuerfunk.exe --self-test"){UseShellExecute=false};var env=start.EnvironmentVariables;
    env["FEUERFUNK_TEST_PASSWORD"]=Password;env["FEUERFUNK_TEST_REPORT"]=report;env["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"]=browserFolder;
    // After two minutes the run is killed, and whatever report exists is read.
    var run=Process.Start(start);if(!run.WaitForExit(120000))run.Kill();
    return File.ReadAllText(report).Contains(result);
  }

  [STAThread] static int Main(){
    // The pause gives the Python server time to listen before the first self-test.
    server=Process.Start("python3","stubs/funk.py "+Password);System.Threading.Thread.Sleep(1500);
    try{
      Check("Selbsttest besteht",SelfTest(null,"\"ok\":true"));
      // An empty folder holds no chromium, so the self-test must report a failure.
      Check("Selbsttest ohne Browserkomponente meldet Fehler",SelfTest(Directory.CreateDirectory(Path.GetTempPath()+"/leer").FullName,"\"ok\":false"));
      // Set on this process, these arguments reach CreateAsync in the stub: funk.example resolves
      // to the local server, certificate errors are ignored, and fake media devices, autoplay and
      // popups are allowed.
      Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS","--host-resolver-rules=\"MAP funk.example:443 127.0.0.1:14322\" --ignore-certificate-errors"
        +" --use-fake-device-for-media-stream --autoplay-policy=no-user-gesture-required --disable-popup-blocking");
      // The Feuerfunk class is looked up in the assembly that holds the WebView2 control.
      type=typeof(WebView2).Assembly.GetType("Feuerfunk");form=(Form)Activator.CreateInstance(type,new object[]{false});
      // Run starts from Shown so that the form's controls and handles exist; any exception counts
      // as one failure, and closing the form ends Application.Run.
      form.Shown+=async(s,e)=>{try{await Run();}catch(Exception ex){Check("Ablauf: "+ex,false);}form.Close();};
      Application.Run(form);
    }finally{if(!server.HasExited)server.Kill();}
    Console.WriteLine(passed+" passed, "+failed+" failed");
    return failed>0?1:0;
  }
}
