using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Resco.Controls.AdvancedTree;
using Xunit;

namespace Tests
{
    // The settings editor on a database the service made and upgraded.
    public class SelveVikTests
    {
        static void ServiceDatabase()
        {
            Support.NewEventLog();
            TestService.NewDatabases();
            var service = new TestService();
            service.Start();
            service.OpenConnections();
            service.NewRallatia().upgradeDB();
            service.CloseConnections();
        }

        static SelveVik.mainForm Open(params string[] startupArgs)
        {
            SelveVik.Program.startupArgs = startupArgs;
            var form = new SelveVik.mainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        static T Control<T>(SelveVik.mainForm form, string name)
        {
            return (T)typeof(SelveVik.mainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static Node Parameter(AdvancedTree tree, string category, string name)
        {
            var categoryNode = tree.Nodes.Cast<Node>().Single(n => (string)n.Tag == category);
            categoryNode.Expand();
            return categoryNode.Nodes.Cast<Node>().Single(n => (string)n["cParam"] == name);
        }

        [Fact]
        public void LoadingListsTheCategoriesAndSavingWritesTheValue()
        {
            ServiceDatabase();
            var form = Open();
            var tree = Control<AdvancedTree>(form, "paramtree");

            Assert.Equal(new[] { "Email", "Forms", "General", "Message server", "Mobile database" }, tree.Nodes.Cast<Node>().Select(n => (string)n.Tag));
            tree.SelectedNode = Parameter(tree, "Forms", "PDFOutput");
            Assert.Equal("PDFOutput", Control<TextBox>(form, "paramName").Text);
            Control<TextBox>(form, "paramValueTextBox").Text = "/tmp/forms";
            using (Support.CloseDialogs())
                Control<Button>(form, "saveValueButton").PerformClick();

            Assert.Equal("/tmp/forms", TestService.ServiceSql("SELECT cValue FROM SystemParam WHERE cParam = 'PDFOutput'"));
            form.Close();
        }

        [Fact]
        public void ANumericParameterRefusesLettersAndADropdownOffersItsValues()
        {
            ServiceDatabase();
            var form = Open();
            var tree = Control<AdvancedTree>(form, "paramtree");
            var valueBox = Control<TextBox>(form, "paramValueTextBox");
            var onKeyPress = typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);

            tree.SelectedNode = Parameter(tree, "Message server", "MessageQPollSeconds");
            var letter = new KeyPressEventArgs('x');
            var digit = new KeyPressEventArgs('7');
            onKeyPress.Invoke(valueBox, new object[] { letter });
            onKeyPress.Invoke(valueBox, new object[] { digit });
            Assert.True(letter.Handled);
            Assert.False(digit.Handled);

            tree.SelectedNode = Parameter(tree, "General", "DebugMode");
            var dropBox = Control<ComboBox>(form, "paramValueDropBox");
            Assert.True(dropBox.Visible);
            Assert.Equal(new[] { "Yes", "No" }, dropBox.Items.Cast<object>().Select(i => i.ToString()));
            Assert.Equal("No", dropBox.SelectedItem.ToString());
            form.Close();
        }

        // Runs SelveVik in an application domain of its own whose configuration is SelveVik.exe.config, as the program has.
        public class Launched : MarshalByRefObject
        {
            public string[] Run(string[] startupArgs)
            {
                var form = Open(startupArgs);
                var tree = Control<AdvancedTree>(form, "paramtree");
                tree.SelectedNode = Parameter(tree, "Looks", "Colour");
                var seen = new[] { Control<ToolStripStatusLabel>(form, "dbtypeLabel").Text, string.Join(",", tree.Nodes.Cast<Node>().Select(n => (string)n.Tag)),
                    Control<TextBox>(form, "paramValueTextBox").ReadOnly.ToString() };
                form.Close();
                return seen;
            }
        }

        [Fact]
        public void ALaunchersArgumentsSwitchToTheSqlServerDatabase()
        {
            // the SQL Server database of the launcher (the SqlClient stand-in over an SQLite file), with SQL Server's bit column
            string folder = Support.NewFolder(), other = System.IO.Path.Combine(folder, "sqlserver.db3");
            TestService.Sql(other, "CREATE TABLE SystemParam (cParam TEXT, cValue TEXT, cCategory TEXT, cType TEXT, cAllowedValues TEXT, cDescription TEXT, lSystem BIT); " +
                "INSERT INTO SystemParam VALUES ('Colour', 'blue', 'Looks', 'string', '', 'A colour', 1)");
            string bin = AppDomain.CurrentDomain.BaseDirectory, config = System.IO.Path.Combine(bin, "SelveVik.exe.config");
            string settings = System.IO.File.ReadAllText(config);
            var args = new[] { Process.GetCurrentProcess().Id.ToString(), "0", "Data Source=", other };
            try
            {
                // the launch saves SQLite = 0; Mono's RefreshSection does not reload appSettings, so the switch shows at the next start
                Launch(config, args);
                Assert.Contains("<add key=\"SQLite\" value=\"0\" />", System.IO.File.ReadAllText(config));
                Assert.Equal(new[] { "SQLExpress", "Looks", "True" }, Launch(config, args));
            }
            finally
            {
                System.IO.File.WriteAllText(config, settings);
            }
        }

        static string[] Launch(string config, string[] args)
        {
            var domain = AppDomain.CreateDomain("SelveVik", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            var launched = (Launched)domain.CreateInstanceAndUnwrap(typeof(Launched).Assembly.FullName, typeof(Launched).FullName);
            var seen = launched.Run(args);
            AppDomain.Unload(domain);
            return seen;
        }
    }
}
