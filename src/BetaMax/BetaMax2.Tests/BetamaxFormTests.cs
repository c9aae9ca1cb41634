/*
 * Exercises the betamax rate-comparison form by reading its private controls through reflection.
 * Each test selects a type and a country, simulates key presses and button clicks, then reads the
 * result list. Each result line has the form "rate (host/country/type)", and the tests split it
 * into host and rate. Requesting the StandIns fixture sets the web proxy before any form loads.
 * One test swaps the proxy to fail one site and closes the resulting message box with a timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace betamax.Tests
{
    // Die Formular-Tests laufen nacheinander: WinForms unter Mono will einen UI-Thread.
    public class BetamaxFormTests : IClassFixture<StandIns>, IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so every test starts with its own form.
        /// </summary>
        private betamax form = new betamax();

        public BetamaxFormTests(StandIns standIns)
        {
            form.Show(); // Load lädt die Tarifseiten
        }

        /// <summary>
        /// xUnit calls this after each test, releasing the form and its window.
        /// </summary>
        public void Dispose()
        {
            form.Dispose();
        }

        [Theory]
        [InlineData("Mobile", "Albania")]
        [InlineData("Landline", "United Kingdom (main)")]
        [InlineData("Landline", "France")]
        public void CheckListsEveryProviderCheapestFirst(string type, string country)
        {
            Select(type, country);
            Check();

            List<string> lines = Results();
            // One line per provider: 66 sites answer for these countries.
            Assert.Equal(66, lines.Count);
            // Example of a matching line: "0.015 (a.b/France/Landline)"; the rate has one integer
            // digit and two or three decimals.
            Assert.All(lines, line => Assert.Matches(@"^\d\.\d{2,3} \([a-z0-9.]+/" + Regex.Escape(country + "/" + type) + @"\)$", line));
            // No provider may appear twice.
            Assert.Equal(66, lines.Select(Host).Distinct().Count());
            List<double> rates = lines.Select(Rate).ToList();
            // Ascending order is required; equal rates may keep any order.
            Assert.Equal(rates.OrderBy(rate => rate), rates);
        }

        [Fact]
        public void CheckLeavesOutProvidersWithoutARateForTheCountry()
        {
            Select("Landline", "Niue"); // auf keiner Seite
            Check();
            Assert.Empty(Results());

            // A second click while results are shown starts a new search, clearing the state left
            // by the first half.
            Check();
            Select("Mobile", "Germany");
            Press("lstCountry", Keys.Space);
            Select("Mobile", "Antarctica"); // nur Festnetz
            // Even with Germany/Mobile queued, the expected result for a country lacking mobile
            // rates is empty, with the search button still usable.
            Check();
            Assert.Empty(Results());
            Assert.True(Field<Button>("btnSearch").Enabled);
        }

        [Fact]
        public void LoadComparesThePagesItGotWhenOneSiteIsDown()
        {
            IWebProxy stub = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new SiteDown(stub, "12voip.com");
            List<string> messages = new List<string>();
            // A WinForms timer ticks on the UI thread even while a modal message box runs its
            // loop, so it can close the box that would otherwise block Show.
            Timer closer = new Timer { Interval = 100 };
            closer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(open => !(open is betamax)).ToList())
                {
                    messages.Add(box.Text); // Monos MessageBox zeichnet den Text selbst, nur der Titel ist abfragbar
                    box.Close();
                }
            };
            closer.Start();
            // The constructor's form already loaded with a working proxy, so a fresh one must load
            // under the failing proxy.
            form.Dispose();
            form = new betamax();
            try
            {
                form.Show();
            }
            finally
            {
                // Restored in finally so later tests reach every site again, even if Show throws.
                WebRequest.DefaultWebProxy = stub;
                closer.Dispose();
            }
            Select("Mobile", "Albania");
            Check();

            Assert.Equal(form.Text, Assert.Single(messages));
            // 65 is 66 providers minus the unreachable one.
            Assert.Equal(65, Results().Count);
            Assert.DoesNotContain(Results(), line => Host(line) == "12voip.com");
        }

        [Fact]
        public void SpaceAddsCriteriaAndCheckRanksProvidersByTheirAverage()
        {
            Select("Landline", "Germany");
            Press("lstCountry", Keys.Space);
            Select("Mobile", "Germany");
            Press("lstCountry", Keys.Space);
            Select("Mobile", "Albania");
            Press("lstCountry", Keys.Space);
            Check();

            List<string> lines = Results();
            // Three criteria times 66 providers, grouped in blocks of three lines per provider.
            Assert.Equal(3 * 66, lines.Count);
            List<double> averages = new List<double>();
            for (int i = 0; i < lines.Count; i += 3)
            {
                List<string> provider = lines.GetRange(i, 3);
                Assert.Single(provider.Select(Host).Distinct());
                // Criteria appear sorted by country then type, not in the order they were added.
                Assert.Equal(new[] { "Albania/Mobile", "Germany/Landline", "Germany/Mobile" }, provider.Select(line => line.Substring(line.IndexOf('/') + 1).TrimEnd(')')));
                // Example: 0.014, 0.1 and 0.206 round to 0.01, 0.10 and 0.21, averaging about
                // 0.1067.
                averages.Add(provider.Select(line => Math.Round(Rate(line), 2)).Average()); // gemittelt werden die auf Cent gerundeten Tarife
            }
            Assert.Equal(66, lines.Select(Host).Distinct().Count());
            // Providers must be ranked by ascending average.
            Assert.Equal(averages.OrderBy(average => average), averages);
        }

        [Fact]
        public void DeleteTakesTheSelectedCriterionOut()
        {
            Select("Landline", "Germany");
            Press("lstCountry", Keys.Space);
            Select("Mobile", "Germany");
            Press("lstCountry", Keys.Space);
            // Delete removes the currently selected pair, Germany/Mobile, leaving only
            // Germany/Landline.
            Press("lstCountry", Keys.Delete);
            Check();

            Assert.Equal(66, Results().Count);
            Assert.All(Results(), line => Assert.EndsWith("/Germany/Landline)", line));
        }

        [Fact]
        public void SpaceAfterDeleteAddsACriterionOnlyOnce()
        {
            Select("Landline", "Germany");
            Press("lstCountry", Keys.Space);
            Select("Mobile", "Germany");
            Press("lstCountry", Keys.Space);
            Select("Landline", "Germany");
            Press("lstCountry", Keys.Delete);
            Select("Mobile", "Germany");
            // Re-adding Mobile must not duplicate it; 66 lines prove a single criterion remains.
            Press("lstCountry", Keys.Space);
            Check();

            Assert.Equal(66, Results().Count);
            Assert.All(Results(), line => Assert.EndsWith("/Germany/Mobile)", line));
        }

        [Fact]
        public void CheckTakesTheSelectionAfterAnotherCountrysCriterionWasDeleted()
        {
            Select("Landline", "Germany");
            Press("lstCountry", Keys.Space);
            Press("lstCountry", Keys.Delete);
            Select("Landline", "France");
            // With no criteria left, Check falls back to the current selection.
            Check();

            Assert.Equal(66, Results().Count);
            Assert.All(Results(), line => Assert.EndsWith("/France/Landline)", line));
        }

        [Fact]
        public void F3AndCheckAgainStartANewSearch()
        {
            Select("Mobile", "Germany");
            Press("lstCountry", Keys.Space);
            Select("Mobile", "Albania");
            Check();
            // The second click clears the results and resets both selection lists.
            Check();
            AssertNewSearch();

            Check();
            Assert.Equal(66, Results().Count);
            // Index 0 of each list selects Afghanistan and Landline after the reset.
            Assert.All(Results(), line => Assert.EndsWith("/Afghanistan/Landline)", line));
            Press("lstResult", Keys.F3);
            AssertNewSearch();
        }

        [Fact]
        public void ExitClosesTheForm()
        {
            Field<Button>("btnExit").PerformClick();

            Assert.True(form.IsDisposed);
        }

        private void AssertNewSearch()
        {
            Assert.Empty(Results());
            Assert.Equal(0, Field<ListBox>("lstSort").SelectedIndex);
            Assert.Equal(0, Field<ListBox>("lstCountry").SelectedIndex);
        }

        private void Press(string list, Keys key)
        {
            // OnKeyDown is protected, so it is invoked by reflection; this raises the KeyDown
            // handlers without focus or a message loop.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field<ListBox>(list), new object[] { new KeyEventArgs(key) });
        }

        private T Field<T>(string name)
        {
            // The name must match a private instance field exactly, or GetField returns null and
            // GetValue throws.
            return (T)typeof(betamax).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private void Select(string type, string country)
        {
            // SelectedItem is matched by value, so the string must be an existing list item.
            Field<ListBox>("lstSort").SelectedItem = type;
            Field<ListBox>("lstCountry").SelectedItem = country;
        }

        private void Check()
        {
            Field<Button>("btnSearch").PerformClick();
        }

        private List<string> Results()
        {
            return Field<ListBox>("lstResult").Items.Cast<string>().ToList();
        }

        private static string Host(string line)
        {
            // Example: "0.05 (x.com/France/Landline)" splits into "0.05 ", "x.com", …, and index 1
            // is the host.
            return line.Split('(', '/')[1];
        }

        private static double Rate(string line)
        {
            // Invariant culture parses the dot decimal regardless of the machine locale.
            return double.Parse(line.Split(' ')[0], CultureInfo.InvariantCulture);
        }

        // Schickt die Abfragen einer Anbieterseite an einen geschlossenen Port, alle anderen an den Stand-in
        private class SiteDown : IWebProxy
        {
            private readonly IWebProxy stub;
            private readonly string host;

            public SiteDown(IWebProxy stub, string host)
            {
                this.stub = stub;
                this.host = host;
            }

            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination)
            {
                // Loopback port 1 is expected to refuse connections, so only that host's fetch
                // fails.
                return destination.Host == host ? new Uri("http://127.0.0.1:1") : stub.GetProxy(destination);
            }

            public bool IsBypassed(Uri destination)
            {
                // Returning false sends every request through GetProxy.
                return false;
            }
        }
    }
}
