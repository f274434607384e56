// Out of the build (Infinite.csproj excludes src/OutOfBuild): preferences, hardware-probe and local-launch members of another client version, moved unchanged; nothing in the build calls them.
using InfiniteNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Infinite {
public sealed partial class LobbyForm {
    // From LobbyForm.Dialogs.cs.
    async Task LaunchLocal(String id,Boolean training){
        // Hides any earlier failure before a new attempt.
        FailBar.Visible=false;
        try{
            // First throws when no variant has this id. The catch below reports that through
            // Failure like any other error.
            Dictionary<String,Object> v=Variants().First(x=>Wire.S(x,"id")==id);
            // The data file is verified before launch only when the variant names a non-empty
            // rom_pack.
            if(!String.IsNullOrEmpty(Wire.S(v,"rom_pack")))Format.VerifyRom(SafeChild(Wire.S(v,"data")));
            Process launched=(training?Hardware.LaunchTraining(SafeChild(Wire.S(v,"executable"))):Hardware.Launch(SafeChild(Wire.S(v,"executable")),-1,0));
            // game holds the running process, and the form hides after 500 ms. WaitForExit returns
            // only once the game has exited, and then the form is shown again and game is cleared.
            game=launched;await Task.Delay(500);Hide();launched.WaitForExit();Show();game=null;
        }catch(Exception error){Failure(error.Message);}
    }
    async Task ShowPreferences(){
        // The loop ends only by the return in the account switch branch or by an exception from
        // Settings itself, because errors while handling a choice are caught and shown as the
        // card's Error. Either way, the finally closes the current hardware menu and the card.
        SettingsCard preferences=new SettingsCard(NintendoAccountSupported(),NintendoSignedIn(),DebugLogging,
            ChallengeSound,MusicPlaying,SoundVolume,PresenceAllowed,DiscordPresence,folder,BackgroundLive);
        MenuPanel hardwareMenu=BuildHardwareMenu(preferences);
        ShowModal(preferences,680,580,0.62,false);
        try{
        while(true){
            SettingsChoice choice=await Settings(preferences);
            try{
                // The first matching branch handles the choice, in this order: probes, hardware
                // export, then the Action strings.
                if(choice.NeedsProbes){
                    await ProbeHardware();
                    preferences.UpdateHardwareExport(HardwareState());
                    // The menu is closed and rebuilt after each probe, so the finally always
                    // closes the newest instance.
                    hardwareMenu.Close();hardwareMenu=BuildHardwareMenu(preferences);continue;
                }
                if(!String.IsNullOrEmpty(choice.Hardware)){
                    await ExportHardware(preferences,choice.Hardware);continue;
                }
                if(choice.Action=="account:switch"){
                    // Sign-in is removed before a new copy of this executable starts with the
                    // account-selection arguments. closing is set before Close, and return skips
                    // the rest of the loop.
                    NintendoAccount.RemoveSignIn();
                    Process.Start(new ProcessStartInfo{FileName=Process.GetCurrentProcess().MainModule.FileName,
                        Arguments="--select-account --account-connected",WorkingDirectory=folder,UseShellExecute=false});
                    closing=true;Close();return;
                }
                if(choice.Action=="account:disconnect"){
                    NintendoAccount.RemoveSignIn();preferences.SetNintendoSignedIn(false);continue;
                }
                if(choice.Action=="debug:change"){
                    // A null answer leaves logging, the file and the card unchanged. The setting
                    // is saved to log.verbose as "on" or "off".
                    Boolean? enabled=AskDebugScreen();
                    if(enabled.HasValue){
                        Log.Enabled=enabled.Value;File.WriteAllText(Path.Combine(folder,"log.verbose"),enabled.Value?"on":"off");
                        preferences.SetDebugLogging(enabled.Value);
                        SetInfo(enabled.Value?"Debug screen is on for the next launch.":"Debug screen is off.");
                    }continue;
                }
                if(choice.Action=="presence:allow"){
                    File.WriteAllText(Path.Combine(SafeChild("profile"),"presence-permission"),"allow");
                    preferences.SetFriendPresence(true);
                    await Api.AnnouncePresence(SafeChild("profile"),api,transport,demo,null,null,false);continue;
                }
                if(choice.Action=="presence:deny"){
                    File.WriteAllText(Path.Combine(SafeChild("profile"),"presence-permission"),"deny");
                    preferences.SetFriendPresence(false);
                    // Unlike allow, this announcement passes a null transport and true, and it is
                    // not awaited, so an error from it does not reach the catch below.
                    Api.AnnouncePresence(SafeChild("profile"),api,null,demo,null,null,true);continue;
                }
                // An unchanged discord:change shows DiscordRpc.Status as the card's error through
                // the catch.
                if(choice.Action=="discord:change" && !choice.Changed) throw new InvalidOperationException(DiscordRpc.Status);
                // Any changed choice, whatever its Action, saves the flag to config.txt, applies
                // it to DiscordRpc and to transport when one exists, and clears the status text
                // while active.
                if(choice.Changed){
                    DiscordPresence=choice.DiscordPresence;
                    Configuration.SaveDiscordPresence(Path.Combine(folder,"config.txt"),DiscordPresence);
                    DiscordRpc.Enabled=choice.DiscordPresence;
                    if(transport!=null)transport.DiscordPresenceEnabled=choice.DiscordPresence;
                    preferences.SetDiscordStatus(DiscordRpc.Active,DiscordRpc.Active?"":DiscordRpc.Status);
                    SetInfo(choice.DiscordPresence?"Discord status is on.":"Discord status is off.");
                    continue;
                }
                if(choice.Action=="nintendo:toggle" && NintendoAccountSupported()){
                    // The privacy level is read before the sign-in state changes. enabling is the
                    // opposite of the current state, so the action toggles. The card then shows
                    // the state read back afterwards rather than enabling.
                    Nintendo.PrivacySetting level=NintendoAccount.PresenceLevel(
                        NintendoAccount.OnlyTheseFriends(DiscordPresence));
                    Boolean enabling=!NintendoSignedIn();
                    preferences.SetNintendoRunning(enabling);
                    if(enabling)NintendoAccount.Connect(level);else NintendoAccount.Disconnect();
                    preferences.SetNintendoSignedIn(NintendoSignedIn());
                    continue;
                }
                if(choice.Action=="sound:choose"){
                    // The field is flipped and saved as "on" or "off", so the next toggle starts
                    // from the saved value.
                    challengeSound=!ChallengeSound;
                    File.WriteAllText(Path.Combine(folder,"challenge.sound"),challengeSound?"on":"off");
                    preferences.SetChallengeSound(challengeSound);
                    SetInfo((challengeSound?"Challenge sound is on.":"Challenge sound is off.")+" Saved.");
                }else if(choice.Action=="sound:test"){
                    // The test sound uses the card's current volume, not the saved soundVolume.
                    PlayChallengeSound(true,choice.SoundVolume);preferences.SetSoundEnabled(ChallengeSound);
                }else if(choice.Action=="music:toggle"){
                    if(MusicPlaying)StopMusic();else StartMusic();
                    preferences.SetMusicPlaying(MusicPlaying);
                }else if(choice.Action=="music:volume"){
                    soundVolume=choice.SoundVolume;
                    // The volume is saved with the current culture's number format.
                    File.WriteAllText(Path.Combine(folder,"sound.volume"),soundVolume.ToString());
                    preferences.SetSoundVolume(soundVolume);
                }
            }catch(Exception e){preferences.Error=e.Message;}
        }
        }finally{hardwareMenu.Close();preferences.Close();}
    }
    /// <summary>
    /// SetBusy(false) runs even when the probe throws, and the exception still reaches the caller.
    /// </summary>
    async Task ProbeSelected(){SetBusy(true);SetInfo("Testing the selected hardware profile…");try{await ProbeHardware();SetInfo("Selected-hardware profile complete.");}finally{SetBusy(false);}}
    // From LobbyForm.LocalGames.cs.
        async System.Threading.Tasks.Task ShowPreferencesAsync()
        {
            await ShowPreferences();
        }
    // From LobbyForm.RoomSetup.cs.
        /// <summary>
        /// An exception escaping an async void handler would be rethrown on the UI thread, so it is
        /// caught here.
        /// </summary>
        private async void PreferencesClick(object sender, EventArgs e) {
            // Any exception, including one from Settings that ends the preferences loop, is
            // dropped without a message.
            try {
                await ShowPreferences();
            } catch (Exception) {
            }
        }
}
}
