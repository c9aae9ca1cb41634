using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace betamax.Tests
{
    // Die Formular-Tests laufen nacheinander: WinForms unter Mono will einen UI-Thread.
    public class BetamaxFormTests : IClassFixture<StandIns>, IDisposable
    {
        private readonly betamax form = new betamax();

        public BetamaxFormTests(StandIns standIns)
        {
            form.Show(); // Load lädt die Tarifseiten
        }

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
            Assert.Equal(66, lines.Count);
            Assert.All(lines, line => Assert.Matches(@"^\d\.\d{2,3} \([a-z0-9.]+/" + Regex.Escape(country + "/" + type) + @"\)$", line));
            Assert.Equal(66, lines.Select(Host).Distinct().Count());
            List<double> rates = lines.Select(Rate).ToList();
            Assert.Equal(rates.OrderBy(rate => rate), rates);
        }

        private T Field<T>(string name)
        {
            return (T)typeof(betamax).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private void Select(string type, string country)
        {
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
            return line.Split('(', '/')[1];
        }

        private static double Rate(string line)
        {
            return double.Parse(line.Split(' ')[0], CultureInfo.InvariantCulture);
        }
    }
}
