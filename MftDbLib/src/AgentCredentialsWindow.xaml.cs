using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

using static SPIBaseSource;
using LandaRia;

namespace MftDbLib
{
   /// <summary>
   /// Asks for the account and password the hub's agent runs under, with its certificate
   /// settings.
   /// </summary>
   public partial class AgentCredentialsWindow : Window
   {
      public AgentCredentialsWindow()
      {
         InitializeComponent();
      }

      /// <summary>
      /// Returns the password as typed, and the account and certificate settings through ref.
      /// Cancel returns an empty account and password.
      /// </summary>
      internal string GetCredentials( ref string AgentAccount, ref X509FindType CertFindType, ref string CertMatchValue )
      {
         int RoutineIdx = 0;
         string AgentPassword = "";

         try
         {
            RoutineIdx = cSPI.SPIEnter( "AgentCredentialsWindow.GetCredentials", SPIBase.EnterExitTraceLevels.Minor );
            txtAccount.Text = AgentAccount ?? "";
            comboCertFindType.ItemsSource = Enum.GetValues( typeof( X509FindType ) );
            comboCertFindType.SelectedItem = CertFindType;
            txtCertMatchValue.Text = CertMatchValue;
            AgentAccount = "";
            if( ShowDialog() == true )
            {
               AgentAccount = txtAccount.Text;
               AgentPassword = txtPassword.Password;
               CertFindType = (X509FindType)comboCertFindType.SelectedItem;
               CertMatchValue = txtCertMatchValue.Text;
            }
         }
         catch( Exception exc )
         {
            MftDb.g_WPFThemes.DebugNotify( exc, this );
         }
         finally
         {
            cSPI.SPIExit( RoutineIdx );
         }
         return AgentPassword;
      }

      private void cmdOK_Click( object sender, RoutedEventArgs e )
      {
         DialogResult = true;
      }
   }
}
