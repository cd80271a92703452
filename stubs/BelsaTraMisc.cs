// Stand-ins for small parts of the maker's libraries: BelsaTra.BaseServicesNet (imported only),
// TormeraKernel's crash handlers, and the maker's WPF GUI (TormeraGUI, BelsaTra.LicenseDialogs),
// here plain WinForms windows.
using System;
using System.Drawing;
using System.Windows.Forms;
using BelsaTra.Utils;
using ManagedInterfaces;

namespace BelsaTra.BaseServicesNet
{
   /// <summary>The namespace is imported by PrineVik; none of its types are used.</summary>
   internal static class NamespaceMarker
   {
   }
}

namespace TormeraKernel
{
   public static class SetupCrashHandlerManagedWrapper
   {
      /// <summary>Logs unhandled exceptions; no crash dump is written here.</summary>
      public static void InstallCrashHandlers()
      {
         AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            Logger.Instance().PrineVikLog(LogLevels.L_ERROR, "Unhandled exception: " + e.ExceptionObject);
      }
   }
}

namespace BelsaTra.LicenseDialogs
{
   /// <summary>A key entry window; the key is checked by the licence manager it is given.</summary>
   public class LicenseEditDlg : Form
   {
      public LicenseEditDlg(string title, ILicenseManager licenseManager)
      {
         Text = title;
         ClientSize = new Size(360, 90);
         TextBox keyBox = new TextBox { Location = new Point(10, 10), Width = 340 };
         Label resultLabel = new Label { Location = new Point(10, 60), AutoSize = true };
         Button checkButton = new Button { Text = "OK", Location = new Point(10, 35) };
         checkButton.Click += (sender, e) =>
            resultLabel.Text = licenseManager == null ? "" : licenseManager.CheckLicense(keyBox.Text).ToString();
         Controls.AddRange(new Control[] { keyBox, checkButton, resultLabel });
      }

      public static void ShowLicenseEditDialog(LicenseEditDialogParams dialogParams)
      {
         new LicenseEditDlg("License", dialogParams == null ? null : dialogParams.LicenseManager).Show();
      }
   }

   public static class ProductActivationDlg
   {
      public static void ShowProductActivationDialog(LicenseEditDialogParams dialogParams)
      {
         new LicenseEditDlg("Product activation", dialogParams == null ? null : dialogParams.LicenseManager).Show();
      }
   }
}

namespace TormeraGUI
{
   public static class TormeraGUICallbacks
   {
      public static Action<LicenseEditDialogParams> Action_ShowLicenseEditDialog;
      public static Action<LicenseEditDialogParams> Action_ShowProductActivationDialog;
   }

   /// <summary>The window that shows a dialog of the Dialog API service.</summary>
   public class GenericDialogAPIWnd : Form, Dialog_API.IGenericDialogAPIWnd
   {
      private readonly Label textLabel = new Label { Dock = DockStyle.Fill };

      public GenericDialogAPIWnd(object sizeData, object positionData, bool isFrameless)
      {
         Text = "PrineVik";
         if (sizeData is Size)
            ClientSize = (Size)sizeData;
         if (positionData is Point)
         {
            StartPosition = FormStartPosition.Manual;
            Location = (Point)positionData;
         }
         if (isFrameless)
            FormBorderStyle = FormBorderStyle.None;
         textLabel.Click += (sender, e) => Close();
         Controls.Add(textLabel);
      }

      public Dialog_API.IGenericDialogAPIWnd GetInterface()
      {
         return this;
      }

      public void ShowContent(string text)
      {
         textLabel.Text = text;
         Show();
      }
   }
}
