using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace ResetAsteriskConf
{
  internal class Program
  {
    private static void Main(string[] args)
    {
      try
      {
        // Find AppData folder.
        var invariant = CultureInfo.InvariantCulture;
        // The settings file lives under the common application data folder, shared by all users.
        var cfgFolder = string.Format(invariant, @"{0}\Bosch\", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        var cfgFile = string.Format("{0}PCCstConfiguration.xml", cfgFolder);

        // Parse Xml
        if (File.Exists(cfgFile))
        {
          DataSet dataSet = new DataSet();
          dataSet.ReadXml(cfgFile);

          // Sip Config
          var sipConfig = new AsteriskConfiguration.SipConfig();
          var clientSettings = dataSet.Tables["TIClientSettings"];

          // Without a row or with a null extension, VoipExtension stays null.
          if (clientSettings.Rows.Count > 0 && DBNull.Value != clientSettings.Rows[0]["VoipExtension"])
          {
            sipConfig.VoipExtension = (string)clientSettings.Rows[0]["VoipExtension"];
          }

          var sipUsers = dataSet.Tables["SIPUsers"];
          sipConfig.SipAccounts = new List<AsteriskConfiguration.SipAccount>();

          foreach (DataRow user in sipUsers.Rows)
          {
            var account = new AsteriskConfiguration.SipAccount();

            account.Username = (string)user["Name"];
            // Null or empty passwords leave Password null, so sip.conf gets an empty secret.
            if (DBNull.Value != user["Password"])
            {
              string password = user["Password"] as string;
              if (!string.IsNullOrEmpty(password))
              {
                account.Password = password;
              }
            }

            sipConfig.SipAccounts.Add(account);
          }

          // Tones Config
          var countryTones = dataSet.Tables["CountryTones"];
          var tonesConfig = new AsteriskConfiguration.CountryTonesConfig();
          if (clientSettings.Rows.Count > 0 && DBNull.Value != clientSettings.Rows[0]["CountryToneId"])
          {
            var key = (int)clientSettings.Rows[0]["CountryToneId"];
            // The key is formatted with the invariant culture so the filter expression does not
            // depend on regional number formats.
            var rows = countryTones.Select(string.Format(invariant, "Key = '{0}'", key));
            if (rows.Length > 0)
            {
              tonesConfig.DefaultTone = rows[0]["AsteriskReference"] as string;
            }
          }

          // Save Config
          AsteriskConfiguration.SaveConfiguration(sipConfig, tonesConfig);
        }
      }
      catch (Exception ex)
      {
        // A failure is reported, and the exit code tells the caller that nothing or only part was written.
        Console.Error.WriteLine(ex.Message);
        Environment.ExitCode = 1;
      }
    }
  }
}
