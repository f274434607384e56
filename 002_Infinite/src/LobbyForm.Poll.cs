/*
 * Drives the lobby's repeating poll cycle and three one-shot room actions. Poll runs at most one
 * pass at a time. Each pass cleans up an exited game process, reports any pending finish, fetches
 * lobby state using the chat and roster cursors, and applies it. While a room is connecting or
 * launching, the pass configures the transport, settles a frame delay, marks the player ready and
 * starts the game. A copied generation value makes the pass drop results that arrive after the
 * lobby was reset or closed. Invite, JoinByCode and Respond each send one request and apply the
 * state that comes back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
namespace Infinite{
    public sealed partial class LobbyForm:ChromeForm{
        async Task Poll(){
            // Overlapping passes are refused; the finally block clears polling even when a pass
            // returns early.
            if(polling||closing||connecting)return;
            // The generation is copied so later checks can tell whether a reset happened during an
            // await.
            polling=true;int generation=this.generation;
            try{
                PumpTrialSubmissions();Exception failure=null;
                try{
                    // An exit code of 0 counts as success for the recording. Cleanup is awaited
                    // before any reconnect, and for online games the started room is queued so the
                    // finish request goes out later in this same pass.
                    if(game!=null&&game.HasExited){bool succeeded=game.ExitCode==0;game.Dispose();game=null;roomWindowWaiting=false;await ReleaseNativeCrewAsync();await FinishRecording(succeeded);await StopTransfers(true);localPlay.Enabled=true;SyncVariantPicker();SyncTrainingButton();if(refreshAfterGame){offlineGame=false;await Connect();return;}if(!offlineGame)pendingFinish=startedRoom;offlineGame=false;}
                    NoteDesync(recording,false);
                    if(api!=null){
                        // A 409 clears pendingFinish as if the finish had succeeded. Any other
                        // error goes to the outer catch and leaves it pending, so the next poll
                        // retries.
                        if(pendingFinish!=""){try{await Request("finish",D("room",pendingFinish));pendingFinish="";}catch(ApiException e){if(e.StatusCode==409)pendingFinish="";else throw;}}
                        var next=await Request("poll",D("playing",game!=null&&!roomWindowWaiting,"chat_cursor",chatCursor,"chat_revision",chatRevision,"roster_cursor",rosterCursor));
                        // A response that arrives after closing or after a generation change is
                        // thrown away without being applied.
                        if(closing||generation!=this.generation)return;state=next;lastLobbyError="";ApplyState(state);
                        if(room==null&&game==null&&DateTime.UtcNow<failureUntil){status.Text=lastFailure;status.ForeColor=Color.Salmon;}
                        await RankedPing();
                        if(room!=null&&transport!=null){
                            string phase=Wire.S(room,"phase"),id=Wire.S(room,"id");
                            if(phase=="connecting"||phase=="launching"){
                                transport.SetRoom(id,Wire.S(room,"key"),Convert.ToInt32(room["side"]));
                                transport.RequireFrameDelay();transport.SetCandidates(((IEnumerable)room["candidates"]).Cast<object>().Select(Convert.ToString));
                                // The delay is set only while LocalFrameDelay is negative, which
                                // means unset. In automatic mode it also waits for the measurement
                                // to be ready; a manual delay is clamped first.
                                if(transport.Ready&&transport.LocalFrameDelay<0&&(!autoDelay||transport.AutomaticDelayReady))transport.SetFrameDelay(autoDelay?transport.MeasuredAutomaticDelay:FrameDelayPolicy.Clamp(delay),autoDelay);
                                // A transport error makes the player leave only if the link is not
                                // already fully ready.
                                if(transport.Error!=""&&!(transport.Ready&&transport.FrameDelayReady)){Failure(transport.Error);await Request("leave",D("room",id));return;}
                                // Comparing readyRoom sends ready only once per room. Ranked sets
                                // with a ping above 90 ms leave the room instead.
                                if(transport.Ready&&transport.FrameDelayReady&&readyRoom!=id){if(rankedSet!=null&&transport.Ping>90d){await Request("leave",D("room",id));Failure("Ranked connection exceeded 90 ms. Please queue again.");return;}await Request("ready",D("room",id));readyRoom=id;Log("direct",D("room",id,"peer",transport.Peer,"ping_ms",transport.Ping,"local_delay",transport.LocalFrameDelay,"peer_delay",transport.PeerFrameDelay,"delay_auto",transport.LocalFrameDelayAutomatic,"peer_delay_auto",transport.PeerFrameDelayAutomatic,"delay_rtt_median_ms",transport.DelayMedianRtt,"delay_jitter_ms",transport.DelayJitter));}
                                if(phase=="launching"&&transport.Ready&&transport.FrameDelayReady&&startedRoom!=id){
                                    // startedRoom is set before StartGame so a failed launch is
                                    // not retried. On failure the player leaves the room.
                                    SelectRoomGame();startedRoom=id;string launchError=null;try{StartGame(false,false,false);}catch(Exception e){launchError=e.Message;}if(launchError==null)await Request("launched",D("room",id,"crew_recovery",nativeCrew!=null&&Flag(ActiveVariant(),"crew_recovery")));else{await Request("leave",D("room",id));Failure("Game did not launch: " + launchError);}
                                }
                            }
                        }
                        await GameEnded(null);await SyncSublobbyAsync();if(game==null&&room==null&&sublobby==null)await ProbePlayers();
                    }
                }catch(Exception e){failure=e;}
                if(failure!=null&&!closing&&generation==this.generation){
                    // A 401 triggers identity recovery; every other failure, or a failed recovery,
                    // is reported through LobbyFailure.
                    var apiError=failure as ApiException;if(apiError!=null&&apiError.StatusCode==401)try{await RecoverIdentity();lastLobbyError="";}catch(Exception session){LobbyFailure(session);}else LobbyFailure(failure);
                }
            }finally{polling=false;}
        }
        /// <summary>
        /// A clipboard ExternalException is ignored, so the invite still stands when copying the
        /// code fails.
        /// </summary>
        async Task Invite(string gameID){if(!wantedGames.Contains(gameID))throw new Exception("Add this game to Settings › Games I play online before inviting someone.");state=await Request("invite",D("game",gameID));ApplyState(state);if(!demo&&room!=null)try{Clipboard.SetText(Wire.S(room,"code"));}catch(System.Runtime.InteropServices.ExternalException){}}
        async Task JoinByCode(){var code=await AskText("Join with a code","The invite code your opponent shared","");if(!string.IsNullOrWhiteSpace(code)){state=await Request("join",D("code",code.Trim()));ApplyState(state);}}
        /// <summary>
        /// A finished room gets a rematch request; any other phase gets accept.
        /// </summary>
        async Task Respond(){if(room==null)return;state=await Request(Wire.S(room,"phase")=="finished"?"rematch":"accept",D("room",Wire.S(room,"id")));ApplyState(state);}
    }
}
