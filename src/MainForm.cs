/*
 * Runs the window of a VPN client, tying the view's controls to a VpnEngine, a network-mode
 * detector and a profile repository. A 16 ms timer drives animation and, once per wall-clock
 * second, AutomationTick, which schedules background work: network and link checks, traffic
 * sampling, statistics, update checks, pings and auto-mode recovery. User actions and automatic
 * switches change the shared fields selected, selectionEpoch and autoWanted before asking the
 * engine to connect or disconnect. Async work captures selectionEpoch and gives up after an await
 * if it has changed. Boolean guards stop each background task from overlapping itself, and
 * RenderState pushes the combined state into the view.
 */
namespace FreeVpn;
using System;using System.Collections.Generic;using System.Text;using System.IO;using System.Linq;using System.Net.NetworkInformation;using System.Text.Json;using System.Threading;using System.Threading.Tasks;using System.Windows.Forms;

internal sealed class MainForm:Form{
 [System.Runtime.InteropServices.DllImport("dwmapi.dll")]static extern int DwmSetWindowAttribute(nint hwnd,int attribute,ref int value,int size);
 /// <summary>
 /// The address-change event can arrive off the UI thread, so it is marshalled with BeginInvoke. It
 /// only schedules a check 2 s ahead, so a burst of events leads to one check once they stop.
 /// BeginInvoke failures during teardown are ignored.
 /// </summary>
 void NetworkChanged(object s,EventArgs e){
  if(IsHandleCreated&&!closing)try{
   BeginInvoke(()=>networkSignalAt=DateTime.UtcNow.AddSeconds(2));
  }catch{}
 }
 /// <summary>
 /// Called from AutomationTick every second; it does work only once a scheduled signal time has
 /// passed.
 /// </summary>
 void CheckPhysicalNetwork(){
  // MinValue means no check is pending.
  if(networkSignalAt==DateTime.MinValue||DateTime.UtcNow<networkSignalAt)return;
  networkSignalAt=DateTime.MinValue;string key;
  // If the network key cannot be read while connected, the link is treated as lost and the speed
  // readouts are zeroed.
  try{key=DirectNetwork.NetworkKey();}
  catch{if(engine.State==VpnState.Connected){engine.ReportInternet(false);view.DownloadSpeed=view.UploadSpeed=0;}return;}
  // An empty stored key (startup read failed) does not count as a change; the first successful
  // read just records the key.
  bool physicalChanged=physicalKey.Length>0&&key!=physicalKey;physicalKey=key;
  if(physicalChanged){
   // On a new physical network, earlier probe streaks and the normal-profile preference no longer
   // apply, and probing restarts at once.
   preferNormalUntil=DateTime.MinValue;normalSuccesses.Clear();nextNormalProbe=DateTime.UtcNow;
  }
  if(physicalChanged&&preferences.ReconnectOnNetworkChange&&engine.Active){
   // Incrementing the epoch makes any reconnect already in flight drop out in favour of this one.
   if(selected is string id){string target=id;int epoch=++selectionEpoch;_=ReconnectAsync(target,epoch);}
  }
  // Zero makes the next timer tick run CheckNetworkAsync without waiting for the 30 s interval.
  networkNext=0;
 }
 readonly ConfigRepository repository;
 readonly NetworkModeDetector networkMode=new();
 readonly VpnEngine engine=new();ClientSettings preferences=ClientSettings.Load();
 readonly RalraniaView view=new(){Dock=DockStyle.Fill,Loading=true};
 readonly System.Windows.Forms.Timer animation=new(){Interval=16};
 bool settingsOpen,updateOpen,networkChecking;SettingsPanel? settingsPanel;
 DateTime updateNext=DateTime.UtcNow.AddMinutes(1),networkSignalAt=DateTime.MinValue;long networkNext;bool updateChecking;
 DateTime? autoSessionStarted;
 DateTime physicalPoll=DateTime.MinValue;string physicalKey="";
 DateTime lastSubscriptionRefresh=DateTime.UtcNow;
 /// <summary>
 /// Recomputed on every access: the profiles the detector allows in its current mode, then only
 /// automatic ones in auto mode and only non-automatic ones otherwise.
 /// </summary>
 List<Profile>VisibleProfiles=>networkMode.Visible(profiles).Where(p=>NetworkModeDetector.Automatic(p)==preferences.AutoMode).ToList();
 async Task CheckNetworkAsync(){
  if(networkChecking||closing)return;networkChecking=true;
  try{
   var sample=await NetworkModeDetector.Check(lifetime.Token);networkMode.Observe(sample);
   if(preferences.AutoMode&&networkMode.Mode==NetworkMode.Restricted&&sample.Network.Length>0&&engine.State==VpnState.Connected)engine.ReportInternet(true);
   // A single Restricted sample that the detector has not yet adopted is re-sampled after 1 s
   // before the result is trusted.
   if(sample.Mode==NetworkMode.Restricted&&networkMode.Mode!=NetworkMode.Restricted){await Task.Delay(1000,lifetime.Token);networkMode.Observe(await NetworkModeDetector.Check(lifetime.Token));}
   if(preferences.AutoMode&&networkMode.Mode==NetworkMode.Restricted&&sample.Network.Length>0&&engine.State==VpnState.Connected)engine.ReportInternet(true);
   // The default is re-picked only when idle, so a live connection's selection is never swapped
   // here.
   if(!closing){if(!engine.Active&&!engine.Busy)SelectDefault();RenderState();}
  }catch(OperationCanceledException){}finally{networkChecking=false;}
 }
 async Task SendStatistics(){if(statisticsSending||closing)return;statisticsSending=true;try{await ClientStatistics.Send(engine.State==VpnState.Connected&&engine.InternetAvailable,preferences.UsageStatistics,lifetime.Token);}finally{statisticsSending=false;}}
 DateTime nextStatistics=DateTime.MinValue;bool statisticsSending,sampling;
 bool healthChecking;DateTime nextHealth=DateTime.MinValue;int linkFailures;
 async Task SampleTraffic(){if(sampling||closing)return;sampling=true;try{var traffic=await engine.TrafficAsync(lifetime.Token);view.DownloadSpeed=traffic.Item1;view.UploadSpeed=traffic.Item2;}finally{sampling=false;}}
 /// <summary>
 /// Link checks are skipped in restricted auto mode; CheckNetworkAsync reports the link there
 /// instead.
 /// </summary>
 async Task CheckLink(){
  if(healthChecking||closing||engine.State!=VpnState.Connected||preferences.AutoMode&&networkMode.Mode==NetworkMode.Restricted)return;
  // ConnectedAt is captured so a result that arrives after a reconnect is discarded at the next
  // check.
  healthChecking=true;var since=engine.ConnectedAt;
  try{var healthy=await engine.HealthyAsync(lifetime.Token);if(engine.State!=VpnState.Connected||since!=engine.ConnectedAt)return;
   if(healthy){
    if(preferences.AutoMode){
     var active=profiles.FirstOrDefault(p=>p.Id==selected);
     // A healthy link on a non-bypass profile keeps that profile preferred for three minutes.
     if(active is not null&&!NetworkModeDetector.Bypass(active))preferNormalUntil=DateTime.UtcNow.AddMinutes(3);
    }
    linkFailures=0;engine.ReportInternet(true);return;
   }
   // The link is reported down only after two failed checks in a row. One failure leaves
   // linkFailures at 1 and the indicator unchanged.
   if(++linkFailures>=2){engine.ReportInternet(false);view.DownloadSpeed=view.UploadSpeed=0;}
  }catch(OperationCanceledException){}finally{healthChecking=false;}
 }
 /// <summary>
 /// Runs only while an auto session is connected through a bypass profile. It tests up to two
 /// automatic non-bypass candidates and returns after the first one that answers, so the second is
 /// tried only when the first fails.
 /// </summary>
 async Task ProbeNormalAuto(){
  if(normalChecking||recovering||!preferences.AutoMode||!autoWanted||engine.State!=VpnState.Connected||profiles.FirstOrDefault(p=>p.Id==selected) is not {} selectedProfile||!NetworkModeDetector.Bypass(selectedProfile))return;
  normalChecking=true;int epoch=selectionEpoch;var since=engine.ConnectedAt;
  try{
   foreach(var candidate in profiles.Where(p=>NetworkModeDetector.Automatic(p)&&!NetworkModeDetector.Bypass(p)).Take(2)){
    int rtt;
    try{rtt=await ServerProbe.CheckAsync(candidate,lifetime.Token,"GET");}
    catch(OperationCanceledException){return;}
    catch{rtt=-1;}
    // Settings or the connection may have changed during the probe, and a stale result must not
    // cause a switch.
    if(closing||epoch!=selectionEpoch||since!=engine.ConnectedAt||!autoWanted||!preferences.AutoMode)return;
    if(rtt<0){normalSuccesses[candidate.Id]=0;continue;}
    normalSuccesses[candidate.Id]=normalSuccesses.GetValueOrDefault(candidate.Id)+1;
    // One success only shortens the next probe to 20 s. A second success in a row switches:
    // success at t and again at t+20 s leads to a reconnect.
    if(normalSuccesses[candidate.Id]<2){nextNormalProbe=DateTime.UtcNow.AddSeconds(20);return;}
    if(recovering)return;networkMode.ConfirmNormal();selected=candidate.Id;
    await AutoSwitchAsync(candidate.Id,epoch);return;
   }
  }finally{normalChecking=false;}
 }
 DateTime preferNormalUntil=DateTime.MinValue,nextNormalProbe=DateTime.MinValue;
 /// <summary>
 /// Consecutive successful probes per profile id. A failed probe resets the count to 0, and a
 /// physical network change clears the map.
 /// </summary>
 readonly Dictionary<string,int>normalSuccesses=new();
 readonly CancellationTokenSource lifetime=new();bool readyToClose,autoWanted;
 string notice=""; List<Profile>profiles=new();bool loading,checking,closing,cached,autoPinging;string? selected;
 /// <summary>
 /// pingGeneration tags the current ping run so that callbacks from cancelled runs are ignored.
 /// </summary>
 int selectionEpoch,pingGeneration,autoFailures;CancellationTokenSource? pingCancellation;
 /// <summary>
 /// Stores the last profile id chosen by the user. It is read at startup, and write failures are
 /// ignored.
 /// </summary>
 readonly string selectionFile=Path.Combine(ConfigRepository.DataDirectory,"selection.txt");
 DateTime lastAutoPing=DateTime.MinValue,lastTraffic=DateTime.UtcNow,lastRecovery=DateTime.MinValue;bool recovering;
 public MainForm(ConfigRepository repository){
  this.repository=repository;engine.Settings=preferences;Text="ElraVex";StartPosition=FormStartPosition.CenterScreen;
  ClientSize=new(1120,760);MinimumSize=new(760,520);BackColor=RalraniaView.Background;AutoScaleMode=AutoScaleMode.Dpi;
  using(var icon=typeof(MainForm).Assembly.GetManifestResourceStream("FreeVpn.elravex.ico")){if(icon is not null)Icon=new(icon);}
  Controls.Add(view);
  // Toggle is ignored while disconnecting. Bumping the epoch cancels pending reconnects. Connect
  // and disconnect are not awaited; engine.Changed re-renders.
  view.ToggleRequested+=()=>{
   if(engine.State==VpnState.Disconnecting)return Task.CompletedTask;
   selectionEpoch++;lastTraffic=DateTime.UtcNow;autoFailures=0;SelectDefault();notice="";
   if(engine.Active||engine.Busy){autoWanted=false;autoSessionStarted=null;engine.DisconnectAsync();}
   else if(profiles.FirstOrDefault(p=>p.Id==selected) is {} profile){autoWanted=true;if(preferences.AutoMode)autoSessionStarted=DateTime.UtcNow;lastRecovery=DateTime.UtcNow;engine.ConnectAsync(profile);}
   return Task.CompletedTask;
  };
  view.ModeRequested+=async automatic=>{
   if(preferences.AutoMode==automatic)return;
   bool wasActive=engine.Active||engine.Busy;
   // autoWanted stays true only if something was running, so switching mode while idle does not
   // start a connection.
   autoWanted=wasActive;
   int epoch=++selectionEpoch;preferences.AutoMode=automatic;
   // The auto session timer starts from the existing connection time, if any.
   autoSessionStarted=automatic?engine.ConnectedAt??DateTime.UtcNow:null;
   preferences.Save();
   SelectDefault();RenderState();lastTraffic=DateTime.UtcNow;autoFailures=0;
   // Reconnects to the default chosen for the new mode, or disconnects when the new mode has no
   // profile to select.
   if(wasActive&&selected is string target)await ReconnectAsync(target,epoch);
   else if(wasActive)await engine.DisconnectAsync();
  };
  view.PingRequested+=()=>TogglePingAsync();
  view.SettingsRequested+=OpenSettingsAsync;
  view.SupportRequested+=()=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://t.me/VpnHelpDesk"){UseShellExecute=true});}catch{}return Task.CompletedTask;};
  view.ProfileSelected+=id=>{
   if(selected==id)return;
   int epoch=++selectionEpoch;bool wasActive=engine.Active||engine.Busy;selected=id;notice="";
   try{File.WriteAllText(selectionFile,id);}catch{}RenderState();
   // A new selection reconnects only if the engine was active or busy.
   if(wasActive)_=ReconnectAsync(id,epoch);
  };
  // Engine events may come from another thread, so rendering is marshalled to the UI thread.
  engine.Changed+=()=>{if(IsDisposed||closing)return;if(InvokeRequired){BeginInvoke(RenderState);return;}RenderState();};
  animation.Tick+=(_,_)=>{
   // Once networkNext is reached, a network check runs and the next is set 30 s later on the
   // monotonic seconds counter.
   long now=Environment.TickCount64/1000;if(now>=networkNext){networkNext=now+30;_=CheckNetworkAsync();}
   // The subscription refreshes every 300 s, or every 15 s while there are no profiles.
   if(!loading&&DateTime.UtcNow-lastSubscriptionRefresh>=TimeSpan.FromSeconds(profiles.Count==0?15:300))_=RefreshAsync();
   // trafficSecond changes once per second, limiting sampling and automation to one run per second
   // even though the timer fires every 16 ms.
   if(now!=trafficSecond){trafficSecond=now;_=SampleTraffic();AutomationTick();}
   // Only drawing stops when hidden, minimized or covered by a panel; the background work above
   // keeps running.
   if(!Visible||settingsOpen||updateOpen||WindowState==FormWindowState.Minimized)return;
   if(view.AdvanceAnimation())view.Invalidate();
  };
  // Records the startup network so the first later change can be detected.
  try{physicalKey=DirectNetwork.NetworkKey();}catch{}
  NetworkChange.NetworkAddressChanged+=NetworkChanged;
  // Activation only sets a flag; AutomationTick runs the ping once profiles are loaded.
  Activated+=(_,_)=>{if(preferences.PingOnResume)resumePingPending=true;};
  animation.Start();
  Shown+=async(_,_)=>{
   var area=Screen.FromControl(this).WorkingArea;
   // Shrinks the window to the screen's working area when the default size does not fit.
   if(Width>area.Width||Height>area.Height){Size=new(Math.Min(Width,area.Width),Math.Min(Height,area.Height));CenterToScreen();}
   int dark=1;try{DwmSetWindowAttribute(Handle,20,ref dark,4);}catch{}
   _=CheckUpdatesAsync();
   try{
    if(File.Exists(selectionFile))selected=File.ReadAllText(selectionFile).Trim();
    // Cached profiles and the saved selection are shown first, before the network refresh below.
    profiles=ProfileOrder.Sort(repository.ReadCache());cached=profiles.Count>0;SelectDefault();
   }catch{}
   await RefreshAsync();
  };
  FormClosing+=async(_,e)=>{
   // The first close is cancelled so the engine can disconnect asynchronously. Close is then
   // called again with readyToClose set, which lets it through.
   if(readyToClose)return;e.Cancel=true;if(closing)return;
   // Pending settings are flushed before closing is set.
   settingsPanel?.Flush();closing=true;CancelPings();lifetime.Cancel();animation.Stop();Enabled=false;
   await engine.DisconnectAsync();readyToClose=true;Close();
  };
  RenderState();
 }
 bool resumePingPending;
 void AutomationTick(){
  if(closing)return;
  // Every 5 s a physical check is scheduled even without an address-change event, in case events
  // are missed.
  if(DateTime.UtcNow-physicalPoll>=TimeSpan.FromSeconds(5)){physicalPoll=DateTime.UtcNow;if(networkSignalAt==DateTime.MinValue)networkSignalAt=DateTime.UtcNow;}
  CheckPhysicalNetwork();
  if(DateTime.UtcNow>=nextNormalProbe){nextNormalProbe=DateTime.UtcNow.AddSeconds(60);_=ProbeNormalAuto();}
  if(DateTime.UtcNow>=nextStatistics){nextStatistics=DateTime.UtcNow.AddSeconds(30);_=SendStatistics();}
  if(DateTime.UtcNow>=nextHealth&&engine.State==VpnState.Connected){nextHealth=DateTime.UtcNow.AddSeconds(20);_=CheckLink();}
  if(DateTime.UtcNow>=updateNext){updateNext=DateTime.UtcNow.AddMinutes(1);_=CheckUpdatesAsync();}
  if(resumePingPending&&!loading&&profiles.Count>0){resumePingPending=false;if(preferences.PingOnResume&&!checking){lastAutoPing=DateTime.UtcNow;_=TogglePingAsync(automatic:true);}}
  if(preferences.AutoPing&&!checking&&!loading&&DateTime.UtcNow-lastAutoPing>=TimeSpan.FromSeconds(20)){
   lastAutoPing=DateTime.UtcNow;_=TogglePingAsync(automatic:true);
  }
  // Auto recovery: when the session should be up but is not, it retries at most every 30 s and
  // rotates to a visible profile other than the current one, falling back to the first one.
  if(preferences.AutoMode&&autoWanted&&!recovering&&!engine.Busy&&engine.State!=VpnState.Connected&&DateTime.UtcNow-lastRecovery>=TimeSpan.FromSeconds(30)&&VisibleProfiles is var recoveryPool&&recoveryPool.Count>0){
   selected=(recoveryPool.FirstOrDefault(p=>p.Id!=selected)??recoveryPool[0]).Id;lastRecovery=DateTime.UtcNow;
   engine.ConnectAsync(profiles.First(p=>p.Id==selected));
  }
  // If the connected profile is no longer visible in the current network mode, it switches to the
  // first visible one.
  if(preferences.AutoMode&&autoWanted&&!recovering&&engine.State==VpnState.Connected&&networkMode.Mode!=NetworkMode.Offline&&VisibleProfiles is {Count:>0}visiblePool&&!visiblePool.Any(p=>p.Id==selected)){
   selected=visiblePool[0].Id;int epoch=++selectionEpoch;_=AutoSwitchAsync(selected,epoch);
  }
  if(view.DownloadSpeed+view.UploadSpeed>0)lastTraffic=DateTime.UtcNow;
  // After 10 s without traffic, a health check runs. AutoHealthAsync resets lastTraffic, so it
  // repeats at most about every 10 s.
  if(preferences.AutoMode&&autoWanted&&engine.State==VpnState.Connected&&!recovering&&DateTime.UtcNow-lastTraffic>=TimeSpan.FromSeconds(10))_=AutoHealthAsync();
 }
 async Task AutoSwitchAsync(string id,int epoch){
  // recovering holds off the other automatic actions until the switch finishes.
  recovering=true;
  try{lastRecovery=DateTime.UtcNow;await ReconnectAsync(id,epoch);}finally{recovering=false;}
 }
 async Task AutoHealthAsync(){
  // Restricted networks are skipped because traffic health is not judged there.
  if(networkMode.Mode==NetworkMode.Restricted)return;
  recovering=true;int epoch=selectionEpoch;string? id=selected;
  try{
   var healthy=await engine.HealthyAsync(lifetime.Token);lastTraffic=DateTime.UtcNow;
   if(closing||epoch!=selectionEpoch||id!=selected||!preferences.AutoMode)return;
   if(healthy){autoFailures=0;return;}
   // Rotating needs two failed checks in a row, so one failure only counts.
   if(++autoFailures<2)return;
   preferNormalUntil=DateTime.MinValue;
   await CheckNetworkAsync();
   if(closing||epoch!=selectionEpoch)return;
   // When offline, rotating would not help; the recovery timestamp delays the 30 s retry in
   // AutomationTick.
   if(networkMode.Mode==NetworkMode.Offline){lastRecovery=DateTime.UtcNow;return;}
   if(VisibleProfiles is not {Count:>0}pool)return;
   // Rotates to a different visible profile. With selected A and pool [A,B] it picks B; with pool
   // [A] it reconnects A.
   var next=pool.FirstOrDefault(p=>p.Id!=selected)??pool[0];selected=next.Id;
   lastRecovery=DateTime.UtcNow;autoFailures=0;RenderState();
   await ReconnectAsync(next.Id,epoch);
  }catch(OperationCanceledException){}
  catch{}
  finally{recovering=false;}
 }
 /// <summary>
 /// Disconnects first, then connects only if no newer selection has bumped the epoch meanwhile. The
 /// connect is not awaited.
 /// </summary>
 async Task ReconnectAsync(string id,int epoch){
  await engine.DisconnectAsync();
  if(closing||epoch!=selectionEpoch)return;
  var profile=profiles.FirstOrDefault(p=>p.Id==id);if(profile is not null)engine.ConnectAsync(profile);
 }
 /// <summary>
 /// Keeps the current selection if it is visible. Otherwise it picks the lowest measured delay,
 /// sorting null and negative delays last as int.MaxValue. With delays {A:120, B:-1, C:null}, A is
 /// chosen.
 /// </summary>
 void SelectDefault(){if(!VisibleProfiles.Any(p=>p.Id==selected))selected=VisibleProfiles.OrderBy(p=>view.Delays.GetValueOrDefault(p.Id) is >=0 and var ms?ms:int.MaxValue).FirstOrDefault()?.Id;}
 void RenderState(){
  if(IsDisposed)return;view.ConnectionAvailable=engine.InternetAvailable;view.AutoMode=preferences.AutoMode;view.Profiles=VisibleProfiles;view.WhitelistActive=networkMode.Mode==NetworkMode.Restricted;view.SelectedId=selected;view.State=engine.State;
  view.AnimateBackground=preferences.AnimateBackground&&!settingsOpen;view.Loading=loading;view.Checking=checking&&!autoPinging;
  // In an auto session the timer shows the session start, so automatic switches do not reset it.
  view.ConnectedAt=preferences.AutoMode&&autoWanted?autoSessionStarted??engine.ConnectedAt:engine.ConnectedAt;view.Notice=engine.Error??notice;view.Cached=cached;view.Invalidate();
 }
 async Task OpenSettingsAsync(){
  if(settingsOpen||updateOpen||closing)return;settingsOpen=true;RenderState();
  // The panel replaces the view until it finishes. Changed applies settings live, while Finished
  // ends the wait.
  using var panel=new SettingsPanel(preferences,null);settingsPanel=panel;var completed=new TaskCompletionSource<ClientSettings>(TaskCreationOptions.RunContinuationsAsynchronously);
  panel.Finished+=value=>completed.TrySetResult(value);panel.Changed+=next=>{
   bool policyChanged=preferences.PolicyKey!=next.PolicyKey;
   // A policy or ping-method change makes measured delays stale, so they are cleared.
   if(policyChanged||preferences.PingMethod!=next.PingMethod){CancelPings();view.Delays.Clear();}
   preferences=next;engine.Settings=next;
   if(policyChanged&&(engine.Active||engine.Busy)&&selected is string id){selectionEpoch++;_=ReconnectAsync(id,selectionEpoch);}
  };
  // Form closing cancels the wait so the finally block removes the panel.
  using var stopForClose=lifetime.Token.Register(()=>completed.TrySetCanceled());
  try{
   Controls.Add(panel);panel.BringToFront();view.Visible=false;
   try{await completed.Task;}catch(OperationCanceledException)when(closing){}catch{notice="Не удалось сохранить настройки.";}
  }finally{
   settingsPanel=null;
   settingsOpen=false;if(!IsDisposed){Controls.Remove(panel);view.Visible=true;view.BringToFront();RenderState();}
  }
 }
 async Task CheckUpdatesAsync(){
  if(updateChecking||updateOpen||closing)return;updateChecking=true;
  try{
   var release=await ClientUpdate.Check(lifetime.Token);if(release is null||closing)return;
   while(settingsOpen&&!closing)await Task.Delay(300,lifetime.Token);
   if(closing)return;updateOpen=true;
   var panel=new UpdatePanel(release);Controls.Add(panel);panel.BringToFront();view.Visible=false;
   panel.Dismissed+=()=>{Controls.Remove(panel);panel.Dispose();view.Visible=true;updateOpen=false;RenderState();};
   // Once the installer stage is ready, it disconnects, starts the installer and closes the form.
   panel.Ready+=async stage=>{await engine.DisconnectAsync();ClientUpdate.StartInstaller(stage,release);Close();};
  }catch(OperationCanceledException){}
  catch{}
  finally{updateChecking=false;}
 }
 /// <summary>
 /// Orders profiles for fallback fetching: successful delay first, then unmeasured or pending, then
 /// failed, each group by delay. With A:80, B:-1 and C absent, the order is A, C, B.
 /// </summary>
 List<Profile>Fallbacks()=>profiles.OrderBy(p=>view.Delays.TryGetValue(p.Id,out var ms)&&ms>=0?0:ms.HasValue?2:1).ThenBy(p=>view.Delays.GetValueOrDefault(p.Id)??int.MaxValue).ToList();
 /// <summary>
 /// Bumping the generation makes callbacks from the cancelled run ignore themselves. Pending null
 /// entries are removed while finished results are kept.
 /// </summary>
 void CancelPings(){
  pingGeneration++;pingCancellation?.Cancel();pingCancellation=null;checking=false;autoPinging=false;
  foreach(string id in view.Delays.Where(p=>p.Value is null).Select(p=>p.Key).ToArray())view.Delays.Remove(id);
  if(!closing)RenderState();
 }
 async Task TogglePingAsync(bool automatic=false){
  // A manual request stops a manual run (a toggle) or replaces an automatic run with a manual one.
  // An automatic request never interrupts a running check.
  if(checking){if(automatic)return;bool wasAuto=autoPinging;CancelPings();if(!wasAuto)return;}
  if(closing||profiles.Count==0)return;int epoch=++pingGeneration;var pool=VisibleProfiles;
  using var cancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);pingCancellation=cancellation;checking=true;autoPinging=automatic;
  // null marks a profile as pending. Automatic runs leave existing values displayed until new ones
  // arrive.
  foreach(var profile in pool)if(!automatic||!view.Delays.ContainsKey(profile.Id))view.Delays[profile.Id]=null;RenderState();
  try{await ServerProbe.CheckAllAsync(pool,(id,ms)=>{if(closing||IsDisposed||epoch!=pingGeneration)return;view.Delays[id]=ms;view.Invalidate();},cancellation.Token,preferences.PingMethod);}
  catch(OperationCanceledException){}
  finally{
   // Only the latest run clears checking; a cancelled run must not end a newer one.
   if(epoch==pingGeneration){checking=false;pingCancellation=null;if(!closing)RenderState();}
  }
 }
 async Task RefreshAsync(){
  // Refresh waits while pings run, because CancelPings below would cut them off.
  if(loading||closing||checking)return;
  lastSubscriptionRefresh=DateTime.UtcNow;
  _=CheckNetworkAsync();
  var fallbacks=Fallbacks();loading=true;RenderState();
  try{var loaded=await repository.FetchWithFallbackAsync(fallbacks,lifetime.Token);if(closing)return;var next=ProfileOrder.Sort(loaded);
   // Lists whose id, name and config serialize identically count as unchanged, so delays and
   // selection are kept.
   if(JsonSerializer.Serialize(profiles.Select(p=>new{p.Id,p.Name,Config=p.Config.ToJsonString()}))==JsonSerializer.Serialize(next.Select(p=>new{p.Id,p.Name,Config=p.Config.ToJsonString()}))){cached=false;return;}
   // Delays are kept only for profiles whose config is unchanged.
   CancelPings();var old=profiles.ToDictionary(p=>p.Id,p=>p.Config.ToJsonString());foreach(string id in view.Delays.Keys.ToArray())if(!next.Any(p=>p.Id==id&&old.GetValueOrDefault(id)==p.Config.ToJsonString()))view.Delays.Remove(id);
   profiles=next;if(!engine.Active&&!engine.Busy)SelectDefault();cached=false;
  }catch(OperationCanceledException)when(closing){return;}
  catch{cached=profiles.Count>0;}finally{loading=false;if(!closing)RenderState();}
 }
 protected override void Dispose(bool disposing){
  // Unsubscribes from the static network event, which would otherwise keep calling into this form.
  if(disposing){NetworkChange.NetworkAddressChanged-=NetworkChanged;animation.Dispose();lifetime.Dispose();}base.Dispose(disposing);
 }
 bool normalChecking;
 long trafficSecond;
}
