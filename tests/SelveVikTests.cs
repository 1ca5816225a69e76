/*
 * Drives the SelveVik settings editor against databases built the way the service builds them.
 * ServiceDatabase creates and upgrades them, Open sets Program.startupArgs and shows the form, and
 * reflection reads its private controls by field name. Parameter finds a row by expanding the
 * category node whose Tag is the category name and matching the child's cParam cell. Selecting a
 * tree node loads the name box, value box and drop-down; saveValueButton writes the value back,
 * which the tests read through TestService.ServiceSql. The last test runs the editor in a separate
 * application domain whose configuration file it changes and restores afterwards.
 */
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
            // The tests rely on upgradeDB having put parameters such as PDFOutput, DebugMode and
            // MessageQPollSeconds into SystemParam.
            service.NewRallatia().upgradeDB();
            service.CloseConnections();
        }

        static SelveVik.mainForm Open(params string[] startupArgs)
        {
            // Set before the form is constructed and shown, so its loading sees these arguments.
            SelveVik.Program.startupArgs = startupArgs;
            var form = new SelveVik.mainForm();
            form.Show();
            // DoEvents runs the messages queued by Show, so load-time work is done before any
            // control is read.
            Application.DoEvents();
            return form;
        }

        static T Control<T>(SelveVik.mainForm form, string name)
        {
            // The controls are private fields; a wrong name makes GetField return null and the
            // GetValue call throw.
            return (T)typeof(SelveVik.mainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static Node Parameter(AdvancedTree tree, string category, string name)
        {
            // Single throws unless exactly one category node carries this Tag, so a missing or
            // duplicated category fails the test.
            var categoryNode = tree.Nodes.Cast<Node>().Single(n => (string)n.Tag == category);
            categoryNode.Expand();
            return categoryNode.Nodes.Cast<Node>().Single(n => (string)n["cParam"] == name);
        }

        [Fact]
        public void LoadingListsTheCategoriesAndSavingWritesTheValue()
        {
            ServiceDatabase();
            // A category of one space and a category one letter long, both expected under
            // Uncategorized.
            TestService.ServiceSql("INSERT INTO SystemParam (cParam, cValue, cCategory) VALUES ('Blank', '1', ' '), ('Short', '2', 'a')");
            // Maybe is not among DebugMode's drop-down values, which the check at the end depends
            // on.
            TestService.ServiceSql("UPDATE SystemParam SET cValue = 'Maybe' WHERE cParam = 'DebugMode'");
            var form = Open();
            var tree = Control<AdvancedTree>(form, "paramtree");

            // Categories are listed alphabetically with Uncategorized last.
            Assert.Equal(new[] { "Email", "Forms", "General", "Message server", "Mobile database", "Uncategorized" }, tree.Nodes.Cast<Node>().Select(n => (string)n.Tag));
            Assert.Equal("Short", Parameter(tree, "Uncategorized", "Short")["cParam"]);
            Assert.Equal("Blank", Parameter(tree, "Uncategorized", "Blank")["cParam"]);
            // Selecting a parameter node copies its name into paramName.
            tree.SelectedNode = Parameter(tree, "Forms", "PDFOutput");
            Assert.Equal("PDFOutput", Control<TextBox>(form, "paramName").Text);
            Control<TextBox>(form, "paramValueTextBox").Text = "/tmp/forms";
            // a category row clicked before Save leaves the parameter to save as it was
            tree.SelectedNode = tree.Nodes.Cast<Node>().First();
            using (Support.CloseDialogs())
                Control<Button>(form, "saveValueButton").PerformClick();

            // The edited text was saved to PDFOutput even though the selection moved to a category
            // row first.
            Assert.Equal("/tmp/forms", TestService.ServiceSql("SELECT cValue FROM SystemParam WHERE cParam = 'PDFOutput'"));
            // a drop-down whose value is none of its own saves nothing until one is chosen
            tree.SelectedNode = Parameter(tree, "General", "DebugMode");
            Control<Button>(form, "saveValueButton").PerformClick();
            Assert.Equal("Maybe", TestService.ServiceSql("SELECT cValue FROM SystemParam WHERE cParam = 'DebugMode'"));
            form.Close();
        }

        [Fact]
        public void ANumericParameterRefusesLettersAndADropdownOffersItsValues()
        {
            ServiceDatabase();
            var form = Open();
            var tree = Control<AdvancedTree>(form, "paramtree");
            var valueBox = Control<TextBox>(form, "paramValueTextBox");
            // OnKeyPress is protected on Control, so reflection raises KeyPress on the value box
            // as typing would, and Handled shows whether a handler rejected the key.
            var onKeyPress = typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);

            tree.SelectedNode = Parameter(tree, "Message server", "MessageQPollSeconds");
            var letter = new KeyPressEventArgs('x');
            var digit = new KeyPressEventArgs('7');
            onKeyPress.Invoke(valueBox, new object[] { letter });
            onKeyPress.Invoke(valueBox, new object[] { digit });
            Assert.True(letter.Handled);
            // For a seconds count, letters are swallowed and digits pass.
            Assert.False(digit.Handled);
            // a folder parameter after it takes any text
            tree.SelectedNode = Parameter(tree, "Forms", "PDFOutput");
            // A new event args object is needed because the earlier one already has Handled set.
            letter = new KeyPressEventArgs('x');
            onKeyPress.Invoke(valueBox, new object[] { letter });
            Assert.False(letter.Handled);

            tree.SelectedNode = Parameter(tree, "General", "DebugMode");
            var dropBox = Control<ComboBox>(form, "paramValueDropBox");
            // A parameter with allowed values shows the drop-down, filled in their listed order.
            Assert.True(dropBox.Visible);
            Assert.Equal(new[] { "Yes", "No" }, dropBox.Items.Cast<object>().Select(i => i.ToString()));
            // The upgraded database holds No for DebugMode, and that value starts selected.
            Assert.Equal("No", dropBox.SelectedItem.ToString());
            form.Close();
        }

        // Runs SelveVik in an application domain of its own whose configuration is SelveVik.exe.config, as the program has.
        public class Launched : MarshalByRefObject
        {
            /// <summary>
            /// Runs inside the new domain, so Program.startupArgs and the configuration the form
            /// reads belong to that domain; only strings are returned across the boundary.
            /// </summary>
            public string[] Run(string[] startupArgs)
            {
                var form = Open(startupArgs);
                var tree = Control<AdvancedTree>(form, "paramtree");
                tree.SelectedNode = Parameter(tree, "Looks", "Colour");
                // Three readings: the status bar's database label, the comma-joined category tags,
                // and whether the value box is read-only for Colour, whose lSystem is set.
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
            // A single row, Colour in category Looks, with lSystem set to 1.
            TestService.Sql(other, "CREATE TABLE SystemParam (cParam TEXT, cValue TEXT, cCategory TEXT, cType TEXT, cAllowedValues TEXT, cDescription TEXT, lSystem BIT); " +
                "INSERT INTO SystemParam VALUES ('Colour', 'blue', 'Looks', 'string', '', 'A colour', 1)");
            string bin = AppDomain.CurrentDomain.BaseDirectory, config = System.IO.Path.Combine(bin, "SelveVik.exe.config");
            string settings = System.IO.File.ReadAllText(config);
            // This process's id, "0", "Data Source=" and the database file path, passed as they
            // stand.
            var args = new[] { Process.GetCurrentProcess().Id.ToString(), "0", "Data Source=", other };
            try
            {
                // the launch saves SQLite = 0; Mono's RefreshSection does not reload appSettings, so the switch shows at the next start
                Launch(config, args);
                Assert.Contains("<add key=\"SQLite\" value=\"0\" />", System.IO.File.ReadAllText(config));
                // The second launch reads the saved SQLite = 0, so it shows SQLExpress, the Looks
                // category alone, and a read-only value box for the system parameter.
                Assert.Equal(new[] { "SQLExpress", "Looks", "True" }, Launch(config, args));
            }
            finally
            {
                // The original config text is written back whether or not the asserts passed, so
                // later runs start from the same settings.
                System.IO.File.WriteAllText(config, settings);
            }
        }

        static string[] Launch(string config, string[] args)
        {
            // Each launch gets a fresh domain with the same base directory and the given
            // configuration file, so its appSettings are read anew from disk.
            var domain = AppDomain.CreateDomain("SelveVik", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            // Launched derives from MarshalByRefObject, so this is a proxy and Run executes in the
            // new domain.
            var launched = (Launched)domain.CreateInstanceAndUnwrap(typeof(Launched).Assembly.FullName, typeof(Launched).FullName);
            var seen = launched.Run(args);
            // Unloading after Run discards that domain's static state, so the next launch starts
            // without it.
            AppDomain.Unload(domain);
            return seen;
        }
    }
}
