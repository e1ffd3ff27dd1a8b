using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

using static SPIBaseSource;
using LandaRia;
using SPICryptoLib;

namespace MftDbLib
{
   /// <summary>
   /// Asks for the SQL account and password of a database, with its certificate and SqlOnlyForHub
   /// settings.
   /// </summary>
   public partial class CredentialsWindow : Window
   {
      public CredentialsWindow()
      {
         InitializeComponent();
      }

      /// <summary>
      /// Returns Register2, the translated password. Register1 gets the translated account, and
      /// Register4, when it comes in null, the password as ValidateDB's UserSql reads it. Cancel
      /// returns an empty Register1 and Register2 and leaves the other values as they were.
      /// </summary>
      internal string GetCredentials( ref string Register1, Window Owner, ref X509FindType CertFindType, ref string CertMatchValue, ref bool SqlOnlyForHub, ref string DBAccount, ref string Register4 )
      {
         int RoutineIdx = 0;
         string Register2 = "";

         try
         {
            RoutineIdx = cSPI.SPIEnter( "CredentialsWindow.GetCredentials", SPIBase.EnterExitTraceLevels.Minor );
            this.Owner = Owner;
            txtAccount.Text = DBAccount ?? "";
            comboCertFindType.ItemsSource = Enum.GetValues( typeof( X509FindType ) );
            comboCertFindType.SelectedItem = CertFindType;
            txtCertMatchValue.Text = CertMatchValue;
            chkSqlOnlyForHub.IsChecked = SqlOnlyForHub;
            Register1 = "";
            if( ShowDialog() == true )
            {
               Register1 = SPICrypto.Symmetric.TranslateTo( txtAccount.Text, 1 );
               Register2 = SPICrypto.Symmetric.TranslateTo( txtPassword.Password, 2 );
               if( Register4 == null )
               {
                  Register4 = SPICrypto.Symmetric.TranslateTo( txtPassword.Password, EncodeTypes.encodeAscii );
               }
               DBAccount = txtAccount.Text;
               CertFindType = (X509FindType)comboCertFindType.SelectedItem;
               CertMatchValue = txtCertMatchValue.Text;
               SqlOnlyForHub = chkSqlOnlyForHub.IsChecked == true;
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
         return Register2;
      }

      private void cmdOK_Click( object sender, RoutedEventArgs e )
      {
         DialogResult = true;
      }
   }
}
