/*
 * Tests run the configuration program end to end and also read AsteriskConfiguration's static
 * properties. Each test writes an uninstall registry entry that points at a temporary install
 * folder with an asterisk/etc subfolder. Program tests build the settings from a DataSet and write
 * them to a machine-wide XML file. They then invoke the program's entry point and compare the
 * generated extensions.conf, sip.conf and indications.conf with exact expected text. The static
 * constructor points Mono's registry at a fresh store before any registry access, and Dispose
 * removes each test's entry and folder.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace ResetAsteriskConf.Tests
{
    // Each test registers its own AsteriskWin32 entry and install folder in a registry store of
    // its own, and takes them away again; the settings file is put in place only while the
    // program runs.
    public class AsteriskConfigurationTests : IDisposable
    {
        /// <summary>
        /// Registry key under LocalMachine whose DisplayName and InstallLocation values say where
        /// the install is.
        /// </summary>
        private const string ENTRY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AsteriskWin32";

        /// <summary>
        /// Machine-wide path shared with anything else on the host, which is why RunProgram
        /// restores it after each run.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bosch", "PCCstConfiguration.xml");

        /// <summary>
        /// xUnit makes a new instance for each test, so the Guid gives every test its own install
        /// folder.
        /// </summary>
        private readonly string m_install = Path.Combine(Path.GetTempPath(), "asteriskwin32-" + Guid.NewGuid());

        static AsteriskConfigurationTests()
        {
            // Mono reads it at the first registry use, before AsteriskConfiguration's constructor.
            string store = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry");
            if (Directory.Exists(store) == true)
            {
                // Starting from an empty store keeps keys from an earlier run from affecting these
                // tests.
                Directory.Delete(store, true);
            }
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", store);
        }

        public void Dispose()
        {
            // Passing false makes a missing key a no-op instead of an exception.
            Registry.LocalMachine.DeleteSubKeyTree(ENTRY, false);
            if (Directory.Exists(m_install) == true)
            {
                Directory.Delete(m_install, true);
            }
        }

        private string Etc(string file)
        {
            return Path.Combine(m_install, "asterisk", "etc", file);
        }

        // Registers the install with its asterisk/etc folder, holding indications.conf when given.
        private RegistryKey Register(string indications)
        {
            // Combining with an empty name gives the etc folder itself, so this creates the
            // install, asterisk and etc folders in one call.
            Directory.CreateDirectory(Etc(string.Empty));
            // Passing null leaves etc without indications.conf, which the install-detection test
            // uses.
            if (indications != null)
            {
                File.WriteAllText(Etc("indications.conf"), indications);
            }

            RegistryKey key = Registry.LocalMachine.CreateSubKey(ENTRY);
            key.SetValue("DisplayName", "AsteriskWin32 1.2");
            key.SetValue("InstallLocation", m_install);
            return key;
        }

        /// <summary>
        /// CountryToneId 2 maps through CountryTones to "uk", and user 203 has a null password.
        /// With clientRow false, TIClientSettings keeps its columns but has no rows.
        /// </summary>
        private static DataSet Settings(bool clientRow)
        {
            var dataSet = new DataSet("PCCstConfiguration");
            var client = dataSet.Tables.Add("TIClientSettings");
            client.Columns.Add("VoipExtension", typeof(string));
            client.Columns.Add("CountryToneId", typeof(int));
            if (clientRow == true)
            {
                client.Rows.Add("201", 2);
            }

            var users = dataSet.Tables.Add("SIPUsers");
            users.Columns.Add("Name", typeof(string));
            users.Columns.Add("Password", typeof(string));
            users.Rows.Add("201", "alpha201");
            users.Rows.Add("203", DBNull.Value);

            var tones = dataSet.Tables.Add("CountryTones");
            tones.Columns.Add("Key", typeof(int));
            tones.Columns.Add("AsteriskReference", typeof(string));
            tones.Rows.Add(1, "us");
            tones.Rows.Add(2, "uk");
            return dataSet;
        }

        // Runs the program with the settings file in place, then leaves its folder as it was;
        // gives the program's exit code.
        private static int RunProgram(DataSet settings)
        {
            string folder = Path.GetDirectoryName(SettingsFile);
            bool hadFolder = Directory.Exists(folder);
            // A file that is already there is kept as raw bytes so it can be restored exactly.
            byte[] saved = File.Exists(SettingsFile) ? File.ReadAllBytes(SettingsFile) : null;
            Directory.CreateDirectory(folder);
            try
            {
                // The schema is written with the data so the program reads the int and string
                // columns back with their types.
                settings.WriteXml(SettingsFile, XmlWriteMode.WriteSchema);
                // The return value of Invoke is ignored, so the exit code the test sees is
                // whatever the program left in Environment.ExitCode.
                typeof(AsteriskConfiguration).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
                return Environment.ExitCode;
            }
            finally
            {
                // Resetting stops an exit code of 1 from a failing run from reaching later tests
                // or the test host's own exit.
                Environment.ExitCode = 0;
                if (saved != null)
                {
                    File.WriteAllBytes(SettingsFile, saved);
                }
                else if (hadFolder == true)
                {
                    File.Delete(SettingsFile);
                }
                else
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>
        /// Expected extensions.conf: the client's extension fills sipentry, and tapientry is always
        /// 0000. An empty extension gives lines such as "exten =&gt; ,1,Answer()".
        /// </summary>
        private static string Extensions(string extension)
        {
            return "[sipentry]\n" +
                   "exten => " + extension + ",1,Answer()\nexten => " + extension + ",n,AGI(PCTICallClient)\nexten => " + extension + ",n,Hangup()\n\n" +
                   "[tapientry]\nexten => 0000,1,Answer()\nexten => 0000,n,TapiMode(L)\nexten => 0000,n,AGI(PCTICallClient)\nexten => 0000,n,Hangup()\n";
        }

        /// <summary>
        /// Expected sip.conf: each SIPUsers row becomes a friend peer, and the null password of 203
        /// becomes an empty "secret = ".
        /// </summary>
        private const string SIP =
            "[general]\ncontext = default\nbindport = 5060\nbindaddr = 0.0.0.0\nsrvlookup = yes\n\n" +
            "[201]\ntype = friend\nsecret = alpha201\nqualify = yes\nnat = yes\nhost = dynamic\ncanreinvite = no\ncontext = sipentry\n\n" +
            "[203]\ntype = friend\nsecret = \nqualify = yes\nnat = yes\nhost = dynamic\ncanreinvite = no\ncontext = sipentry\n\n";

        [Fact]
        public void ProgramWritesDialPlanPeersAndDefaultCountry()
        {
            // The tab and "; default location" after country=us must disappear, because the
            // expected output is the bare line country=uk.
            Register("[general]\ncountry=us\t\t; default location\n\n[uk]\ndescription = United Kingdom\n").Close();

            Assert.Equal(0, RunProgram(Settings(true)));

            Assert.Equal(Extensions("201"), File.ReadAllText(Etc("extensions.conf")));
            Assert.Equal(SIP, File.ReadAllText(Etc("sip.conf")));
            Assert.Equal("[general]\ncountry=uk\n\n[uk]\ndescription = United Kingdom\n", File.ReadAllText(Etc("indications.conf")));
        }

        [Fact]
        public void ProgramWithoutClientRowStillWritesEveryPeer()
        {
            const string indications = "[general]\ncountry=us\n";
            Register(indications).Close();

            // The exit code is not checked here, only the files.
            RunProgram(Settings(false));

            Assert.Equal(Extensions(string.Empty), File.ReadAllText(Etc("extensions.conf")));
            Assert.Equal(SIP, File.ReadAllText(Etc("sip.conf")));
            // With no client row there is no country tone to apply, so indications.conf stays byte
            // for byte the same.
            Assert.Equal(indications, File.ReadAllText(Etc("indications.conf")));
        }

        [Fact]
        public void ProgramSetsTheGeneralCountryOnly()
        {
            // An empty country value still gets filled in, and the [at] section is left untouched.
            Register("[general]\ncountry=\n[at]\ndescription = Austria\n").Close();

            RunProgram(Settings(true));

            Assert.Equal("[general]\ncountry=uk\n[at]\ndescription = Austria\n", File.ReadAllText(Etc("indications.conf")));

            // With no [general] section, the file stays unchanged and the run still reports
            // success.
            const string noGeneral = "[at]\ndescription = Austria\n";
            File.WriteAllText(Etc("indications.conf"), noGeneral);

            Assert.Equal(0, RunProgram(Settings(true)));
            Assert.Equal(noGeneral, File.ReadAllText(Etc("indications.conf")));
        }

        [Fact]
        public void ProgramReportsSettingsItCannotUse()
        {
            Register("[general]\ncountry=us\n").Close();
            var settings = Settings(true);
            // A user with a null name makes the run exit with 1, and no sip.conf is written at
            // all.
            settings.Tables["SIPUsers"].Rows.Add(DBNull.Value, "beta");

            Assert.Equal(1, RunProgram(settings));
            Assert.False(File.Exists(Etc("sip.conf")));
        }

        [Fact]
        public void InstallIsFoundByDisplayNameAndConfigFolder()
        {
            using (RegistryKey key = Register(null))
            {
                // Both properties are read while the test still holds the key open.
                Assert.True(AsteriskConfiguration.IsInstalled);
                Assert.Equal(m_install, AsteriskConfiguration.RootPath);

                key.SetValue("DisplayName", "Asterisk 1.2");
                Assert.False(AsteriskConfiguration.IsInstalled);

                key.SetValue("DisplayName", "AsteriskWin32 1.2");
                // With the entry still registered but the folder gone, the install no longer
                // counts and RootPath becomes empty.
                Directory.Delete(m_install, true);
                Assert.False(AsteriskConfiguration.IsInstalled);
                Assert.Equal(string.Empty, AsteriskConfiguration.RootPath);
            }
        }

        [Fact]
        public void CountryTonesListSectionsAndDefault()
        {
            Register("[general]\ncountry=us\t\t; default location\n\n[us]\ndescription = United States\nringcadence = 2000,4000\n\n[uk]\ndescription = United Kingdom\n").Close();

            // The property is read twice, and the second read reflects the deleted file. Sections
            // other than [general] are listed in file order by description, and the default comes
            // from country without its trailing comment.
            var tones = AsteriskConfiguration.GetCountryTonesConfig;

            Assert.Equal("us", tones.DefaultTone);
            Assert.Equal(new[] { "us=United States", "uk=United Kingdom" }, tones.Tones.Select(t => t.AsteriskReference + "=" + t.Name));

            File.Delete(Etc("indications.conf"));
            tones = AsteriskConfiguration.GetCountryTonesConfig;

            // A missing indications.conf gives an empty list and a null default, not an exception.
            Assert.Empty(tones.Tones);
            Assert.Null(tones.DefaultTone);
        }
    }
}
