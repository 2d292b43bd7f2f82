/*
 * Connects or disconnects the card shown in a MobiCardView. Clicking the current card toggles its
 * connection. Clicking another card first asks the user before dropping an existing connection,
 * then connects the new card. The current card lives in the ConfigDataManager singleton, and
 * connecting goes through AlnoRexCardConnectHelper. A half-second timer makes WPF requery
 * CanExecute, which enables the command only for cards flagged Available.
 */
using System;
using System.Windows;
using System.Windows.Input;
using QuadeDex.Utilities;
using QuadeDex.View;
using QuadeDex.Data;

namespace QuadeDex.Command
{
    public class MobiCardActionCommand : CommandBase<MobiCardActionCommand>
    {
        private bool bCanExecute = false;
        
        /// <summary>
        /// Each command instance owns its own timer, which ticks every 500 ms once the constructor
        /// starts it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer mUpdateTimer = new System.Windows.Threading.DispatcherTimer();
        
        public MobiCardActionCommand()
        {
            //timer
            this.mUpdateTimer.Interval = TimeSpan.FromMilliseconds(500);
            this.mUpdateTimer.Tick += new EventHandler(mUpdateTimer_Tick);
            this.mUpdateTimer.Start();
        }
        
        private void mUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Forces WPF to re-evaluate CanExecute, so a change in a card's Available flag shows
            // within about half a second even with no user input.
            CommandManager.InvalidateRequerySuggested();
        }

        public override void Execute(object parameter)
        {
            // The parameter must be a MobiCardView; any other type makes this cast throw.
            MobiCardView mobiCardView = (MobiCardView)parameter;
            
            //connect or disconnect
            if (ConfigDataManager.Instance.CurrentMobiCardData == mobiCardView.MobiCardData )
            {
                // Connected is tested as a bit flag, so other status bits may be set at the same
                // time.
                if ((ConfigDataManager.Instance.CurrentMobiCardData.MobiCardStatus & MobiCardStatus.Connected) == MobiCardStatus.Connected)
                {
                    //disconnect
                    AlnoRexCardConnectHelper.Instance.DisConnect(ConfigDataManager.Instance.CurrentMobiCardData);
                    return;
                }                
                    
                //connect
                ConfigDataManager.Instance.CurrentMobiCardData = mobiCardView.MobiCardData;
                AlnoRexCardConnectHelper.Instance.Connect(ConfigDataManager.Instance.CurrentMobiCardData);
            }
            else
            {
                // Another card is current; it is disconnected only if it is actually connected,
                // and only after the user confirms.
                if (ConfigDataManager.Instance.CurrentMobiCardData != null
                        && (ConfigDataManager.Instance.CurrentMobiCardData.MobiCardStatus & MobiCardStatus.Connected) == MobiCardStatus.Connected)
                {
                    ConnectionPromptWindow connectionPromptWindow = new ConnectionPromptWindow();
                    AdvancedWindowHelper.Instance.CurrentWindow = connectionPromptWindow;
                    // A false result means the user declined, so the old connection and the
                    // current card stay as they were.
                    if (connectionPromptWindow.ShowDialog() == false)
                    {
                        return;
                    }
                    AlnoRexCardConnectHelper.Instance.DisConnect(ConfigDataManager.Instance.CurrentMobiCardData);
                }
                
                // The clicked card becomes current whether or not a previous card had been
                // connected.
                ConfigDataManager.Instance.CurrentMobiCardData = mobiCardView.MobiCardData;
                AlnoRexCardConnectHelper.Instance.Connect(ConfigDataManager.Instance.CurrentMobiCardData);
            }                
        }

        private bool IsCanExecute
        {
            get
            {
                return bCanExecute;
            }
            set
            {
                bCanExecute = value;
            }
        }
        
        public override bool CanExecute(object parameter)
        {
            // A null parameter disables the command; a non-null one must be a MobiCardView, or the
            // cast throws.
            if (parameter != null)
            {
                MobiCardView mobiCardView = (MobiCardView)parameter;
                
                // Available is checked as a flag bit, so the card may carry other status bits too.
                if ((mobiCardView.MobiCardStatus & MobiCardStatus.Available) == MobiCardStatus.Available)
                {
                    IsCanExecute = true;
                }
                else
                {
                    IsCanExecute = false;
                }
            }
            else
            {
                IsCanExecute = false;
            }
            
            return IsCanExecute;
        }
    }
}
