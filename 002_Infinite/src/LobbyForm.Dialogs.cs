/*
 * Lobby dialogs and small helpers: the incoming-challenge card, the modal layer that hosts every
 * overlay, the ROM export menu and its dialogs, a text prompt, a generated notification chime, the
 * server-synced lobby clock and the rotating announcement strip. Only one ModalLayer is tracked in
 * openModal at a time, and ShowModal closes any earlier one first. IncomingCard, AskText and other
 * overlays all go through ShowModal and CloseModal. A one-second timer started by StartLocalClock
 * drives chat expiry, announcement rotation, error-bar hiding and live-list repaints from
 * LobbyNow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Media;

namespace Infinite {
public sealed partial class LobbyForm {
    internal Task WatchFromCard(Dictionary<String,Object> p){return WatchRoom(Wire.S(p,"watch_room"));}
    /// <summary>
    /// Lists the names of variants whose id is in the player's "wants" or in the games shared with
    /// them, in Variants() order, joined with commas; this is empty when nothing matches.
    /// </summary>
    internal String PlayerGames(Dictionary<String,Object> p){
        String[] wants=Strings(p.ContainsKey("wants")?p["wants"]:null),shared=SharedGames(p);
        String[] names=Variants().Where(v=>wants.Contains(Wire.S(v,"id"))||shared.Contains(Wire.S(v,"id"))).Select(v=>Wire.S(v,"name")).ToArray();
        return String.Join(", ",names);
    }
    internal Double RosterPing(Dictionary<String,Object> p){return roster.Ping(Wire.S(p,"id"));}
    internal String OpponentText(Dictionary<String,Object> p){
        // Finds the live match in the room this player is watching; if the player is side "a" the
        // other name is b_name, otherwise a_name.
        Dictionary<String,Object> r=live.FirstOrDefault(x=>Wire.S(x,"room")==Wire.S(p,"watch_room"));
        if(r==null)return "";
        return " vs "+(Wire.S(r,"a")==Wire.S(p,"id")?Wire.S(r,"b_name"):Wire.S(r,"a_name"));
    }

    internal String DelayPreview(Double ping){return FrameDelayPolicy.Preview(ping,autoDelay,delay);}
    String OnlineDelaySummary(){
        // Stays empty until the transport reports that both frame delays are known, so partial
        // values are never shown.
        if(transport==null||!transport.FrameDelayReady)return "";
        return " · delay you "+transport.LocalFrameDelay+(transport.LocalFrameDelayAutomatic?" auto":" manual")+
            " / peer "+transport.PeerFrameDelay+(transport.PeerFrameDelayAutomatic?" auto":" manual");
    }
    void ShowIncoming(String rid){
        // Skips a room whose card is already up, and never replaces a different kind of modal; a
        // newer IncomingCard may replace an older one.
        if(incomingShown==rid||openModal!=null&&!(openModal.Card.Controls.Count>0&&openModal.Card.Controls[0] is IncomingCard))return;
        CloseModal(); incomingShown=rid;
        Dictionary<String,Object> host=players.FirstOrDefault(p=>Wire.S(p,"id")==Wire.S(room,"a"));
        // -1 marks an unknown ping: the ms text is then left out, and -1 is still passed to
        // DelayPreview.
        Double hp=transport==null||host==null?-1:transport.LobbyRosterPing(Wire.S(host,"id"));
        // Falls back to a 60-second countdown when the room has no expires_in.
        Int32 left=room.ContainsKey("expires_in")?Convert.ToInt32(room["expires_in"]):60;
        IncomingCard card=new IncomingCard(Wire.S(room,"peer_name"),GameName(Wire.S(room,"game"))+
            (rankedSet==null?"":" · Ranked FT"+Wire.S(rankedSet,"first_to"))+(host==null?"":" · "+Wire.S(host,"region"))+
            (hp<0?"":" · "+Math.Round(hp)+" ms"),left,DelayPreview(hp));
        // Both buttons close the card before their async work, so a failure shows through Failure
        // rather than on a stale card.
        Bind(card.AcceptButton,()=>{CloseModal();return Respond();},e=>Failure(e.Message));
        Bind(card.DeclineButton,()=>{CloseModal();return RefreshPresence();},e=>Failure(e.Message));
        ShowModal(card,360,250,0.6,false);
    }
    void CloseIncoming(){if(openModal!=null&&openModal.Card.Controls.Count>0&&openModal.Card.Controls[0] is IncomingCard)CloseModal();}

    void ShowModal(Control content,Int32 width,Int32 height,Double dim=0.6,Boolean escape=true){
        CloseModal();ClosePopup();
        ModalLayer modal=new ModalLayer(this,content,width,height,dim){CloseOnEscape=escape};
        openModal=modal;
        // Clears openModal only if it still points to this layer, so dismissing an old layer
        // cannot erase a newer one.
        modal.Dismissed+=()=>{if(openModal==modal)openModal=null;};
        Controls.Add(modal);
        modal.BringToFront();
        modal.Focus();
    }
    /// <summary>
    /// openModal is cleared before Close, so the Dismissed handler sees a mismatch and does
    /// nothing.
    /// </summary>
    void CloseModal(){ModalLayer modal=openModal;openModal=null;if(modal!=null)modal.Close();}

    void SyncVariantPicker(){
        if(manifest==null||localPlay==null)return;
        // Local play is allowed only after preparation has finished and while no game, room, watch
        // start or shutdown is in progress.
        Boolean ready=prepared&&!preparing&&game==null&&room==null&&!closing&&!watchStarting;
        localPlay.Enabled=ready;
        SyncTrainingButton();
        if(trialsButton!=null)trialsButton.Enabled=ready&&TrialsSupported();
    }
    void SyncTrainingButton(){
        // Reads localPlay.Enabled, so it must run after SyncVariantPicker has set that value.
        if(trainingButton!=null)trainingButton.Enabled=localPlay.Enabled&&
            manifest!=null&&Variants().Any(VariantTrainingSupported);
    }
    MenuPanel BuildHardwareMenu(SettingsCard form) {
        MenuPanel menu=new MenuPanel{MenuWidth=360};
        // The custom SH-2 entries are offered only when the deadcart.tab file exists under the
        // hardware folder.
        string[] keys=HasCustomSh2Table()
            ? new string[]{"darksoft","darksoft-split","darksoft-custom","darksoft-custom-split","mister","raw"}
            : new string[]{"darksoft","darksoft-split","mister","raw"};
        // Each key maps to its menu label, and any key not listed falls through to "RAW SIMMS";
        // the key is also passed to ExportHardware.
        foreach(string key in keys) { string selected=key; menu.Add(selected=="darksoft"?"DARKSOFT · MERGED SIMMS":
            selected=="darksoft-split"?"DARKSOFT · SPLIT 8 MiB":
            selected=="darksoft-custom"?"DARKSOFT · CUSTOM SH-2 (DEAD CART)":
            selected=="darksoft-custom-split"?"DARKSOFT · CUSTOM SH-2 · SPLIT 8 MiB":
            selected=="mister"?"FPGA · MISTER / JTCPS3":"RAW SIMMS",async()=>{await ExportHardware(form,selected);},true); }
        menu.Finish();
        return menu;
    }
    Boolean HasCustomSh2Table() {
        // Any exception from resolving or probing the path counts as "no table".
        try { return File.Exists(Path.Combine(SafeChild("hardware"),"deadcart.tab")); }
        catch { return false; }
    }
    /// <summary>
    /// Takes the dialog factory as a parameter. The choice callback runs only from the two buttons,
    /// so closing the window from its title bar reports nothing.
    /// </summary>
    public static Form BuildDebugScreenDialog(Func<String,Int32,Int32,Form> dialog,Action<Boolean> choose) {
        Form ask=dialog("Export ROMs",600,268);
        Label prompt=new Label{Text="Debug screen",Font=Theme.UI(20,FontStyle.Bold),ForeColor=Theme.Ink,
            BackColor=Theme.Card,Bounds=new Rectangle(24,20,552,36),UseMnemonic=false};
        Label explanation=new Label{Text="Off (recommended): if the game ever hits a fault, it starts again by itself."+Environment.NewLine+Environment.NewLine+"On: the game stops on Capcom's debug screen instead and stays there until the power is switched off and on. With this on, your game can stop dead when it did not need to."+Environment.NewLine+Environment.NewLine+"Turn it on only if we asked you to test: a photo of that screen tells us what went wrong.",
            Font=Theme.UI(13,FontStyle.Regular),ForeColor=Theme.Ink2,BackColor=Theme.Card,Bounds=new Rectangle(24,68,552,120),UseMnemonic=false};
        FlatButton off=new FlatButton("Off (recommended)",ButtonKind.Accent){Bounds=new Rectangle(366,210,210,36),Surface=Theme.Card};
        FlatButton on=new FlatButton("On, for testing",ButtonKind.Outline){Bounds=new Rectangle(180,210,174,36),Surface=Theme.Card};
        off.Click+=(s,e)=>{choose(false);ask.Close();};
        on.Click+=(s,e)=>{choose(true);ask.Close();};
        ask.Controls.AddRange(new Control[]{prompt,explanation,on,off});
        // Enter picks the recommended Off choice.
        ask.AcceptButton=off;
        return ask;
    }
    Boolean? AskDebugScreen(){
        if(IsDisposed||closing)return null;
        Boolean? choice=null;
        // choice stays null unless a button ran the callback, so null means the dialog was
        // dismissed or never shown.
        using(Form ask=BuildDebugScreenDialog(Dialog,v=>choice=v))ask.ShowDialog(this);
        return choice;
    }
    void ShowHardwareResult(String target,String error){
        if(IsDisposed||closing)return;
        Boolean ok=error==null;
        // Success is signalled by a null error; the same text box then shows the saved path
        // instead of the error.
        using(Form result=Dialog(ok?"ROM export complete":"ROM export failed",600,284)){
            Label title=new Label{Text=ok?"ROM package saved":"ROM export failed",Font=Theme.UI(20,FontStyle.Bold),
                ForeColor=ok?Theme.Ink:Theme.Error,BackColor=Theme.Card,
                Bounds=new Rectangle(24,20,552,36),UseMnemonic=false};
            Label location=new Label{Text=ok?"Your ZIP is ready. Saved to:":"No ROM package was saved.",
                Font=Theme.UI(13,FontStyle.Regular),ForeColor=Theme.Ink2,BackColor=Theme.Card,
                Bounds=new Rectangle(24,68,552,28),UseMnemonic=false};
            TextBox message=new TextBox{Text=ok?target:error,ReadOnly=true,Multiline=true,WordWrap=true,
                ScrollBars=ScrollBars.Vertical,BorderStyle=BorderStyle.None,
                BackColor=Theme.Card,ForeColor=Theme.Ink,Font=Theme.UI(13,FontStyle.Regular),
                Bounds=new Rectangle(24,106,552,92)};
            FlatButton close=new FlatButton("Close",ButtonKind.Accent){Bounds=new Rectangle(466,226,110,36),Surface=Theme.Card};
            close.Click+=(s,e)=>result.Close();
            result.Controls.AddRange(new Control[]{title,location,message,close});
            result.AcceptButton=close;result.CancelButton=close;
            if(ok){
                FlatButton open=new FlatButton("Open folder",ButtonKind.Outline){Bounds=new Rectangle(310,226,144,36),Surface=Theme.Card};
                // Opens the folder that holds the ZIP; on failure the message box is rewritten to
                // give both the path and the reason.
                open.Click+=(s,e)=>{try{Process.Start(new ProcessStartInfo(Path.GetDirectoryName(target)){UseShellExecute=true});}
                    catch(Exception folderError){message.Text="The ZIP is saved at "+target+Environment.NewLine+"The folder could not be opened: "+folderError.Message;}};
                result.Controls.Add(open);
            }
            result.ShowDialog(this);
        }
    }
    Form Dialog(String title,Int32 width,Int32 height){
        return new Form(){Text=title,ClientSize=new Size(width,height),BackColor=Theme.Card,ForeColor=Theme.Ink,
            Font=Theme.UI(14,FontStyle.Regular),StartPosition=FormStartPosition.CenterParent,
            FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false};
    }
    Task<String> AskText(String title,String label,String value){
        // Completes with the entered text on OK and with null on Cancel, Escape or any other
        // dismissal. TrySetResult lets the first outcome win.
        TaskCompletionSource<String> done=new TaskCompletionSource<String>();
        Panel form=new Panel{BackColor=Theme.Card,Padding=new Padding(24)};
        Label heading=new Label{Text=title,Font=Theme.UI(18,FontStyle.Bold),ForeColor=Theme.Ink,AutoSize=false,
            Bounds=new Rectangle(24,20,312,28),BackColor=Theme.Card,UseMnemonic=false};
        Label prompt=new Label{Text=label,Font=Theme.UI(13,FontStyle.Regular),ForeColor=Theme.Muted,AutoSize=false,
            Bounds=new Rectangle(24,52,312,22),BackColor=Theme.Card,UseMnemonic=false};
        TextField field=new TextField(label,32){Bounds=new Rectangle(24,80,312,40),BackColor=Theme.Card};field.Box.Text=value;
        FlatButton ok=new FlatButton("OK",ButtonKind.Accent){Bounds=new Rectangle(236,138,100,34),Surface=Theme.Card};
        FlatButton cancel=new FlatButton("Cancel",ButtonKind.Outline){Bounds=new Rectangle(126,138,100,34),Surface=Theme.Card};
        // The result is set before CloseModal, so the Dismissed handler's later null is ignored.
        ok.Click+=(s,e)=>{done.TrySetResult(field.Box.Text);CloseModal();};
        cancel.Click+=(s,e)=>{done.TrySetResult(null);CloseModal();};
        field.Box.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;ok.PerformClick();}};
        form.Controls.AddRange(new Control[]{heading,prompt,field,ok,cancel});
        ShowModal(form,360,196,0.6,true);
        // Attached after ShowModal, so openModal is the layer that was just created here.
        openModal.Dismissed+=()=>done.TrySetResult(null);
        field.Box.Focus();return done.Task;
    }
    void PlayChallengeSound(Boolean force=false,Int32 volume=-1){
        // Plays nothing when sound is off and not forced, and never plays while launchOverride is
        // set, even if forced.
        if(!challengeSound&&!force||launchOverride!=null)return;
        try{
            Int32 playVolume=volume<0?soundVolume:volume;
            // The previous player and its backing stream are released before a new one replaces
            // them.
            if(notification!=null){notification.Stop();notification.Dispose();soundStream.Dispose();}
            // 13230 samples at 22050 Hz is 0.6 s of audio.
            Int32 count=13230;
            using(MemoryStream memory=new MemoryStream())using(BinaryWriter w=new BinaryWriter(memory)){
                // A standard RIFF/WAVE header for 16-bit mono PCM: 22050 Hz, 44100 bytes per
                // second, 2-byte blocks, data size count*2.
                w.Write(Encoding.ASCII.GetBytes("RIFF"));w.Write(36+count*2);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));w.Write(16);w.Write((Int16)1);w.Write((Int16)1);
                w.Write(22050);w.Write(44100);w.Write((Int16)2);w.Write((Int16)16);
                w.Write(Encoding.ASCII.GetBytes("data"));w.Write(count*2);
                for(Int32 i=0;i<count;i++){
                    Double t=i/22050.0,value=0;
                    // Two tones, the second starting 0.13 s after the first, each lasting 0.43 s
                    // with a 15 ms linear attack and exp(-13t) decay; the last one ends at 0.56 s,
                    // before the buffer does.
                    foreach(Double[] n in new[]{new[]{0.0,523.25},new[]{0.13,783.99}}){
                        Double at=t-n[0];
                        if(at>=0&&at<0.43)value+=Math.Sin(2*Math.PI*n[1]*at)*Math.Min(1,at/0.015)*Math.Exp(-at*13);
                    }
                    // Two overlapping tones peak near 2, so at volume 100 samples stay around
                    // ±13000, well inside Int16.
                    w.Write((Int16)(value*6500*playVolume/100));
                }
                w.Flush();soundStream=new MemoryStream(memory.ToArray());
            }
            notification=new SoundPlayer(soundStream);notification.Play();
        }catch{SystemSounds.Asterisk.Play();}
    }
    /// <summary>
    /// Server time estimated as the last server timestamp plus local time elapsed since it arrived.
    /// </summary>
    DateTime LobbyNow{get{return serverAnchor+lobbyClock.Elapsed;}}
    void SyncLobbyClock(Dictionary<String,Object> next){
        DateTime date;
        // The anchor and stopwatch are reset only when server_time parses, so a missing value
        // keeps the previous estimate running.
        if(DateTime.TryParse(Wire.S(next,"server_time"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out date)){
            serverAnchor=date;lobbyClock.Restart();
        }
    }
    void StartLocalClock(){
        // Each call adds another Tick handler to the same timer.
        localClock.Interval=1000;localClock.Tick+=(s,e)=>{
            ExpireChat();RefreshAnnouncementStrip();
            // The error bar hides itself once failureUntil has passed, but only while an API
            // connection exists or demo mode is on.
            if(errorBar!=null&&errorBar.Visible&&DateTime.UtcNow>=failureUntil&&(api!=null||demo))errorBar.Visible=false;
            if(liveList!=null&&livePage.Visible){liveList.Now=LobbyNow;liveList.Invalidate();}
            if(viewing!=null)RenderWatchBar();
        };localClock.Start();
    }
    protected override void OnFormClosed(FormClosedEventArgs e){localClock.Stop();localClock.Dispose();base.OnFormClosed(e);}
    void OpenManual(){
        Dictionary<String,Object> v=Variants().FirstOrDefault(x=>Wire.S(x,"id")==localVariantID);
        String name=Wire.S(v,"manual");
        // A variant without a manual, or with no current variant found, makes this a silent no-op.
        if(name=="")return;
        String manual=SafeChild(name);
        // Anything that is not an existing .pdf is refused with an IOException for the caller to
        // report.
        if(!manual.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase)||!File.Exists(manual))
            throw new IOException("The bundled manual is missing. Extract the full client ZIP again.");
        Process.Start(new ProcessStartInfo{FileName=manual,UseShellExecute=true});
    }
    void BuildAnnouncementStrip(Panel page){
        noticeStrip=new Panel{Dock=DockStyle.Top,Height=58,
            Padding=new Padding(20,14,20,0),
            BackColor=Theme.Main,Visible=false,Cursor=Cursors.Hand,
            AccessibleName="Lobby announcement; click to read"};
        // DoubleBuffered is protected on Control, so it is set through reflection to stop the
        // strip flickering on its frequent repaints.
        noticeStrip.GetType().GetProperty("DoubleBuffered",BindingFlags.NonPublic|BindingFlags.Instance).
            SetValue(noticeStrip,true,null);
        noticeStrip.Paint+=(s,e)=>{
            Graphics g=e.Graphics;g.Clear(Theme.Main);
            Rectangle box=new Rectangle(20,14,
                noticeStrip.Width-40,44);
            Color fill=Theme.Mix(Theme.Main,Theme.Live,.07);
            Theme.Fill(g,box,8,fill);
            using(SolidBrush accent=new SolidBrush(Theme.LiveInk))
                g.FillRectangle(accent,box.X,box.Y+1,3,
                    box.Height-2);
            // 72 px on the right is kept free for the two arrow buttons when there are several
            // notices; otherwise there is a 14 px margin.
            Int32 reserve=noticeMultiple?72:14;
            Theme.Text(g,noticeLine,Theme.UI(13,FontStyle.Regular),new Rectangle(box.X+14,
                box.Y,box.Width-14-reserve,box.Height),Theme.Ink2,
                TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|
                TextFormatFlags.VerticalCenter);
            if(noticeMultiple){
                Int32 dot=28;
                // The arrow hit boxes are recomputed on each paint, and MouseDown tests against
                // the last drawn positions. With a 28 px dot they sit at Right-66 and Right-34, 4
                // px apart.
                noticePrevious=new Rectangle(box.Right-66,box.Y+8,dot,dot);
                noticeNext=new Rectangle(box.Right-34,box.Y+8,dot,dot);
                foreach(Rectangle arrows in new[]{noticePrevious,noticeNext}) {
                    Theme.Fill(g,arrows,6,Theme.White(fill,.06));
                }
                Theme.Text(g,"‹",Theme.UI(16,FontStyle.Regular),noticePrevious,Theme.Ink,TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
                Theme.Text(g,"›",Theme.UI(16,FontStyle.Regular),noticeNext,Theme.Ink,TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
            }
        };
        // A click on an arrow steps through the notices; a click anywhere else opens the current
        // announcement.
        noticeStrip.MouseDown+=(s,e)=>{if(noticeMultiple&&noticePrevious.Contains(e.Location))MoveNotice(-1);
            else if(noticeMultiple&&noticeNext.Contains(e.Location))MoveNotice(1);
            else ShowAnnouncement();};
        noticeStrip.MouseEnter+=(s,e)=>pauseNotices=true;
        // Leaving the strip resumes rotation with a fresh 12-second wait, so the next notice does
        // not jump in at once.
        noticeStrip.MouseLeave+=(s,e)=>{pauseNotices=false;nextNotice=DateTime.UtcNow.AddSeconds(12);};
        page.Controls.Add(noticeStrip);
    }
    static DateTime NoticeDate(Dictionary<String,Object> n,String key){
        DateTime value;
        // An absent or unparsable date becomes DateTime.MinValue.
        if(!DateTime.TryParse(Wire.S(n,key),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out value))
            return DateTime.MinValue;
        return value;
    }
    void RenderAnnouncements(Dictionary<String,Object> next){
        // The notice list is replaced only when the update carries "announcements". The first 20
        // are taken before the length filter, so one over-long notice among 20 leaves 19, even if
        // more follow.
        if(next.ContainsKey("announcements"))notices=Objects(next["announcements"]).Take(20).Where(n=>
            Wire.S(n,"title").Length<=80&&Wire.S(n,"text").Length<=600).ToArray();
        RefreshAnnouncementStrip();
    }
    void MoveNotice(Int32 step){
        if(notices.Length==0)return;
        Int32 current=Array.FindIndex(notices,n=>Wire.S(n,"id")==selectedNotice);
        // Wraps both ways, and an unknown current id counts as index 0. With 3 notices, step -1
        // from index 0 gives (0-1+3)%3 = 2, and step 1 from index 2 gives (2+1+3)%3 = 0.
        selectedNotice=Wire.S(notices[(Math.Max(0,current)+step+notices.Length)%notices.Length],"id");
        nextNotice=DateTime.UtcNow.AddSeconds(12);RefreshAnnouncementStrip();
    }
}
}
