/*
 * Starts local play from the lobby (training, trial suites and local matches), sends the room
 * leave request, wires buttons to async actions and runs the form's shutdown. Each local start
 * first checks the same guard: preparation is done, no game is running, no room is joined and no
 * watch is starting. It then sets variantID, calls StartGame with flags that pick the mode, and
 * starts the timer. The async void entry points catch exceptions and report their message through
 * Failure. Closing cancels the first close request, runs cleanup for at most eight seconds, then
 * closes again with closeComplete set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using InfiniteNet;

namespace Infinite
{
    public sealed partial class LobbyForm : ChromeForm
    {
        public async Task RefreshPresence()
        {
            if(room==null)return;
            // Sends a "leave" request carrying the current room's id, and applies the state the
            // server returns.
            state=await Request("leave",D("room",Wire.S(room,"id")));
            ApplyState(state);
        }

        public async Task StartTraining()
        {
            if(!prepared || game!=null || room!=null ||watchStarting || !TrainingSupported())return;
            variantID=localVariantID;
            StartGame(true,true,false);
            timer.Start();
            await Task.FromResult(0);
        }

        async void StartOriginalTrialSuiteAsync()
        {
            try{await PlayTrialSuite(true);}catch(Exception e){Failure(e.Message);}
        }

        async void StartVanillaTrialSuiteAsync()
        {
            try{await PlayTrialSuite(false);}catch(Exception e){Failure(e.Message);}
        }

        async Task PlayTrialSuite(bool original)
        {
            if(!prepared || preparing || game!=null || room!=null || watchStarting || !(original?OriginalTrialsSupported():InfiniteTrialsSupported()))return;
            if(original)
            {
                preparing=true;SyncVariantPicker();status.Text="Preparing original trials…";
                // Builds the original trial states on a worker thread, so the form stays
                // responsive, while the variant picker reflects the preparing flag.
                try{await Task.Run(()=>EnsureOriginalTrialsStates());}
                finally{preparing=false;SyncVariantPicker();}
                // The form may have started closing, or a game, room or watch may have begun
                // during the await, so the guard is checked again.
                if(closing||game!=null||room!=null||watchStarting)return;
            }
            // Original trials use a fixed variant id; the other suite takes its variant from the
            // manifest's "trials_game" entry.
            variantID=original?"thirdstrike_original":Wire.S(manifest,"trials_game");
            StartGame(true,false,true);
            timer.Start();
            await Task.FromResult(0);
        }

        async Task ShowTrialsMenuAsync()
        {
            if(!prepared||game!=null||room!=null||watchStarting||!TrialsSupported())return;
            // When original trials exist, the user picks a suite from a popup drawn just below the
            // button; otherwise the other suite starts at once.
            if(OriginalTrialsSupported()){ShowPopup(BuildTrialsMenu(),trialsButton,new Point(0,trialsButton.Height+6));return;}
            await PlayTrialSuite(false);
        }

        async Task StartLocalStrikesAsync()
        {
            if(!prepared||game!=null||room!=null||watchStarting)return;
            variantID=localVariantID;
            StartGame(true,false,false);
            timer.Start();
            await Task.FromResult(0);
        }

        protected override async void OnFormClosing(FormClosingEventArgs e)
        {
            // The second Close call, made after cleanup, passes straight through here.
            if(closeComplete) return;
            base.OnFormClosing(e);if(e.Cancel) return;
            e.Cancel=true;
            if(closing) return;
            if(game!=null&&!game.HasExited){MessageBox.Show(this,"Close the game before closing Infinite so its connection stays active.","Infinite");return;}
            closing=true;timer.Stop();generation++;status.Text="Closing connection...";
            Transport oldTransport=transport;transport=null;
            if(oldTransport!=null)oldTransport.Dispose();
            Mapping oldMapping=mapping;mapping=null;Api oldApi=api;
            // Router mapping removal and logout run off the UI thread, and their exceptions are
            // ignored so shutdown continues.
            var cleanup=Task.Run(()=>{if(oldMapping!=null)try{RouterSetup.Remove(oldMapping);}catch{}if(oldApi!=null)try{oldApi.Call("logout",null);}catch{}});
            // Shutdown waits at most 8000 ms for cleanup, even if it has not finished.
            await Task.WhenAny(cleanup,Task.Delay(8000));
            if(notification!=null)notification.Dispose();
            if(soundStream!=null)soundStream.Dispose();
            tips.Dispose();timer.Dispose();closeComplete=true;Close();
        }

        void Enable(FlatButton b,Func<Task> action)
        {
            // Enabled is checked at click time, and any exception from the action is reported
            // through Failure.
            b.Click+= async (s,e)=>{if(b.Enabled)try{await action();}catch(Exception f){Failure(f.Message);}};
        }

        static void Enable(System.Windows.Forms.Button b,Func<Task> action,Action<Exception> failed)
        {
            // Same wiring for standard buttons, but errors go to the caller's callback.
            b.Click+= async (s,e)=>{if(b.Enabled)try{await action();}catch(Exception f){failed(f);}};
        }

        async void ConnectAsync()
        {
            // Ignored while already connected, connecting or in a game, which prevents a second
            // connection attempt.
            if(api!=null||connecting||game!=null)return;
            try{await Connect();}catch(Exception e){Failure(e.Message);}
        }

        async void SettingsAsync()
        {
            try{await Settings();}catch(Exception e){Failure(e.Message);}
        }
    }
}
