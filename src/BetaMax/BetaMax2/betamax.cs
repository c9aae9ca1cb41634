/*
 * Compares call rates published by many VoIP providers for a set of chosen destinations. On load,
 * sites() downloads every provider's rate page in parallel into ratesSite. The user then builds
 * criteria (country plus landline or mobile) with the keyboard in auswahlKriterien. vergleich()
 * pulls one rate per criterion out of each page with regular expressions, averages the rates per
 * provider and lists the results cheapest first. btnSearch.Name switches the Check button between
 * comparing and resetting, and new_search() clears the criteria while keeping the downloaded
 * pages.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Media;
using System.IO;
using System.Web;

namespace betamax
{
    /// <summary>
    /// All state lives in fields, so each comparison reuses the pages downloaded once at load and
    /// the criteria collected since the last reset.
    /// </summary>
    public class betamax : Form
    {
        // Create Objects
        private ListBox lstProvider;
        private ListBox lstCountry;
        private Button btnSearch;
        private Button btnExit;
        private ListBox lstSort;
        private Label lblSort;
        private Label lblCountry;
        private Label lblResult;
        private ListBox lstResult;

        // Declare Variables
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Filled from many download threads at once in sites(), hence the synchronized collection;
        /// entries arrive in completion order, so vergleich recognises each provider from the page
        /// text rather than from its position.
        /// </summary>
        private SynchronizedCollection<string> ratesSite = new SynchronizedCollection<string>();
        /// <summary>
        /// Maps a country to a call type, "Landline" or "Mobile"; a second type for the same
        /// country is stored under the country name with "2" appended, so each country holds at
        /// most two entries.
        /// </summary>
        private SortedList<string, string> auswahlKriterien = new SortedList<string, string>();
        /// <summary>
        /// Keys are "country|type|rounded rate|rate text|provider" and values are the provider
        /// address; rebuilt on every comparison, and SortedList orders the keys as plain strings.
        /// </summary>
        private SortedList<string, string> sort = new SortedList<string, string>();
        /// <summary>
        /// Uses the same key scheme as auswahlKriterien for entries removed with Delete; while a
        /// country has one, vergleich does not re-add the current selection for it.
        /// </summary>
        private SortedList<string, string> storniert = new SortedList<string, string>();
        /// <summary>
        /// Replaced on each add or delete so it plays the matching embedded sound.
        /// </summary>
        private SoundPlayer pl;

        public betamax()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lstProvider = new ListBox();
            this.lstCountry = new ListBox();
            this.btnSearch = new Button();
            this.btnExit = new Button();
            this.lstSort = new ListBox();
            this.lblSort = new Label();
            this.lblCountry = new Label();
            this.lblResult = new Label();
            this.lstResult = new ListBox();
            this.SuspendLayout();
            // 
            // lstProvider
            // 
            this.lstProvider.AccessibleName = "Provider:";
            this.lstProvider.FormattingEnabled = true;
            this.lstProvider.Items.AddRange(new object[] {
            "12voip.com/calling_rates",
            "actionvoip.com/rates",
            "bestvoipreselling.com/rates",
            "browsercalls.com/calling_rates",
            "calleasy.com/calling_rates",
            "cheapvoip.com/rates",
            "dialnow.com/rates",
            "easyvoip.com/rates",
            "freecall.com/rates",
            "freevoipdeal.com/rates",
            "internetcalls.com/rates",
            "internetcalls.net/rates",
            "intervoip.com/rates",
            "jumblo.com/rates",
            "justvoip.com/rates",
            "lowratesvoip.com/rates",
            "lowratevoip.com/rates",
            "netappel.com/rates",
            "nonoh.net/rates",
            "poivy.com/rates",
            "powervoip.com/rates",
            "rynga.com/rates",
            "sipdiscount.com/rates",
            "smartvoip.com/rates",
            "smsdiscount.com/rates",
            "smslisto.com/rates.html",
            "telbo.com/rates",
            "voicetrading.com/rates",
            "voipbuster.com/rates",
            "voipbusterpro.com/rates",
            "voipcheap.co.uk/rates",
            "voipcheap.com/rates",
            "voipdiscount.com/rates",
            "voipdiscount.info/rates",
            "voipgain.com/rates",
            "voipraider.com/rates",
            "voipshark.com/calling_rates",
            "voipstunt.com/rates",
            "voipwise.com/rates",
            "voipyo.com/rates",
            "voipzoom.com/rates",
            "webcalldirect.com/rates",
            "webcalldirekt.com/rates",
            "webdirectcalls.com/rates"});
            this.lstProvider.Location = new System.Drawing.Point(355, 10);
            this.lstProvider.Name = "lstProvider";
            this.lstProvider.Size = new System.Drawing.Size(58, 17);
            this.lstProvider.Sorted = true;
            this.lstProvider.TabIndex = 0;
            this.lstProvider.Visible = false;
            // 
            // lstCountry
            // 
            this.lstCountry.AccessibleDescription = "choose the desired destination country, to be called";
            this.lstCountry.AccessibleName = "Country:";
            this.lstCountry.BackColor = System.Drawing.Color.White;
            this.lstCountry.FormattingEnabled = true;
            this.lstCountry.Items.AddRange(new object[] {
            "Afghanistan",
            "Albania",
            "Algeria",
            "American Samoa",
            "Andorra",
            "Angola",
            "Anguilla",
            "Antarctica",
            "Antigua And Barbuda",
            "Argentina",
            "Armenia",
            "Aruba",
            "Ascension Islands",
            "Australia",
            "Austria",
            "Azerbaijan",
            "Bahamas",
            "Bahrain",
            "Bangladesh",
            "Barbados",
            "Belarus",
            "Belgium",
            "Belize",
            "Benin",
            "Bermuda",
            "Bhutan",
            "Bolivia",
            "Bosnia-herzegovina",
            "Botswana",
            "Brazil",
            "British Indian Ocean Territory",
            "British Virgin Islands",
            "Brunei Darussalam",
            "Bulgaria",
            "Burkina Faso",
            "Burundi",
            "Cambodia",
            "Cameroon",
            "Canada",
            "Cape Verde",
            "Cayman Islands",
            "Central African Republic",
            "Chad",
            "Chile",
            "China",
            "Colombia",
            "Comoros",
            "Congo",
            "Congo Democratic Republic",
            "Cook Islands",
            "Costa Rica",
            "Croatia",
            "Cuba",
            "Cyprus",
            "Czech Republic",
            "Denmark",
            "Djibouti",
            "Dominica",
            "Dominican Republic",
            "East Timor",
            "Ecuador",
            "Egypt",
            "El Salvador",
            "Equatorial Guinea",
            "Eritrea",
            "Estonia",
            "Ethiopia",
            "Faeroes Islands",
            "Falkland Islands",
            "Fiji",
            "Finland",
            "France",
            "French Guiana",
            "French Polynesia",
            "Gabon",
            "Gambia",
            "Georgia",
            "Germany",
            "Ghana",
            "Gibraltar",
            "Greece",
            "Greenland",
            "Grenada",
            "Guadeloupe",
            "Guam",
            "Guatemala",
            "Guinea",
            "Guinea-bissau",
            "Guyana",
            "Haiti",
            "Honduras",
            "Hong Kong",
            "Hungary",
            "Iceland",
            "India",
            "Indonesia",
            "Inmarsat",
            "Iran",
            "Iraq",
            "Ireland",
            "Israel",
            "Italy",
            "Ivory Coast",
            "Jamaica",
            "Japan",
            "Jordan",
            "Kazakhstan",
            "Kenya",
            "Kuwait",
            "Kyrgyzstan",
            "Laos",
            "Latvia",
            "Lebanon",
            "Lesotho",
            "Liberia",
            "Libya",
            "Liechtenstein",
            "Lithuania",
            "Luxembourg",
            "Macao",
            "Macedonia",
            "Madagascar",
            "Malawi",
            "Malaysia",
            "Maldives",
            "Mali",
            "Malta",
            "Marshall Islands",
            "Martinique",
            "Mauritania",
            "Mauritius",
            "Mayotte",
            "Mexico",
            "Micronesia",
            "Moldova",
            "Monaco",
            "Mongolia",
            "Montenegro",
            "Montserrat",
            "Morocco",
            "Mozambique",
            "Myanmar",
            "Namibia",
            "Nauru",
            "Nepal",
            "Netherlands",
            "Netherlands Antilles",
            "New Caledonia",
            "New Zealand",
            "Nicaragua",
            "Niger",
            "Nigeria",
            "Niue",
            "Norfolk Island",
            "North Korea",
            "Northern Mariana Islands",
            "Norway",
            "Oman",
            "Pakistan",
            "Palau",
            "Palestinian Territory",
            "Panama",
            "Papua New Guinea",
            "Paraguay",
            "Peru",
            "Philippines",
            "Poland",
            "Portugal",
            "Puerto Rico",
            "Qatar",
            "Reunion",
            "Romania",
            "Russian Federation",
            "Russian Federation [moscow]",
            "Russian Federation [st Petersburg]",
            "Rwanda",
            "Samoa",
            "San Marino",
            "Sao Tome And Principe",
            "Saudi Arabia",
            "Senegal",
            "Senegal [tigo]",
            "Serbia And Montenegro",
            "Seychelles",
            "Sierra Leone",
            "Singapore",
            "Slovak Republic",
            "Slovenia",
            "Slovenia [ipko]",
            "Solomon Islands",
            "Somalia",
            "South Africa",
            "South Korea",
            "South Sudan",
            "Spain",
            "Sri Lanka",
            "St Helena",
            "St Kitts And Nevis",
            "St Lucia",
            "St Maarten",
            "St Pierre And Miquelon",
            "St Vincent And The Grenadines",
            "Sudan",
            "Suriname",
            "Swaziland",
            "Sweden",
            "Switzerland",
            "Syrian Arab Republic",
            "Taiwan",
            "Tajikistan",
            "Tanzania",
            "Thailand",
            "Thuraya",
            "Togo",
            "Tonga",
            "Trinidad And Tobago",
            "Tunisia",
            "Turkey",
            "Turkey Northern Cyprus",
            "Turkmenistan",
            "Turks And Caicos",
            "Tuvalu",
            "Uganda",
            "Ukraine",
            "United Arab Emirates",
            "United Kingdom",
            "United Kingdom",
            "United Kingdom (main)",
            "United Kingdom (others)",
            "United Kingdom [0843 Rate]",
            "United Kingdom [0844 Rate]",
            "United Kingdom [0845 Rate]",
            "United Kingdom [0871 Rate]",
            "United Kingdom [personal]",
            "United States",
            "Uruguay",
            "Us Virgin Islands",
            "Uzbekistan",
            "Vanuatu",
            "Venezuela",
            "Viet Nam",
            "Wallis And Futuna",
            "Yemen",
            "Zambia",
            "Zimbabwe"});
            this.lstCountry.Location = new System.Drawing.Point(12, 104);
            this.lstCountry.Name = "lstCountry";
            this.lstCountry.Size = new System.Drawing.Size(197, 446);
            this.lstCountry.TabIndex = 4;
            this.lstCountry.KeyDown += new System.Windows.Forms.KeyEventHandler(this.lstCountry_KeyDown);
            // 
            // btnSearch
            // 
            this.btnSearch.AccessibleDescription = "";
            this.btnSearch.AccessibleName = "Check";
            this.btnSearch.AutoSize = true;
            this.btnSearch.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnSearch.Location = new System.Drawing.Point(12, 566);
            this.btnSearch.MinimumSize = new System.Drawing.Size(90, 23);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new System.Drawing.Size(96, 23);
            this.btnSearch.TabIndex = 8;
            this.btnSearch.Text = "&Check";
            this.btnSearch.UseVisualStyleBackColor = true;
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
            // 
            // btnExit
            // 
            this.btnExit.AccessibleDescription = "";
            this.btnExit.AccessibleName = "Exit";
            this.btnExit.AutoSize = true;
            this.btnExit.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnExit.Location = new System.Drawing.Point(114, 566);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(96, 23);
            this.btnExit.TabIndex = 9;
            this.btnExit.Text = "&Exit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // lstSort
            // 
            this.lstSort.AccessibleDescription = "Choose the Type of call";
            this.lstSort.AccessibleName = "Type of call:";
            this.lstSort.BackColor = System.Drawing.Color.White;
            this.lstSort.FormattingEnabled = true;
            this.lstSort.Items.AddRange(new object[] {
            "Landline",
            "Mobile"});
            this.lstSort.Location = new System.Drawing.Point(12, 39);
            this.lstSort.Name = "lstSort";
            this.lstSort.Size = new System.Drawing.Size(197, 30);
            this.lstSort.TabIndex = 1;
            this.lstSort.KeyDown += new System.Windows.Forms.KeyEventHandler(this.lstSort_KeyDown);
            // 
            // lblSort
            // 
            this.lblSort.AccessibleDescription = "Choose the Type of call";
            this.lblSort.AccessibleName = "Type of call";
            this.lblSort.AutoSize = true;
            this.lblSort.BackColor = System.Drawing.Color.Transparent;
            this.lblSort.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSort.Location = new System.Drawing.Point(8, 13);
            this.lblSort.MinimumSize = new System.Drawing.Size(120, 23);
            this.lblSort.Name = "lblSort";
            this.lblSort.Size = new System.Drawing.Size(120, 23);
            this.lblSort.TabIndex = 0;
            this.lblSort.Text = "Type of call:";
            // 
            // lblCountry
            // 
            this.lblCountry.AccessibleDescription = "choose the desired destination country, to be called";
            this.lblCountry.AccessibleName = "Call to country";
            this.lblCountry.AutoSize = true;
            this.lblCountry.BackColor = System.Drawing.Color.Transparent;
            this.lblCountry.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblCountry.Location = new System.Drawing.Point(8, 78);
            this.lblCountry.MinimumSize = new System.Drawing.Size(120, 23);
            this.lblCountry.Name = "lblCountry";
            this.lblCountry.Size = new System.Drawing.Size(120, 23);
            this.lblCountry.TabIndex = 3;
            this.lblCountry.Text = "Country:";
            // 
            // lblResult
            // 
            this.lblResult.AccessibleDescription = "Check of rates";
            this.lblResult.AccessibleName = "Rates";
            this.lblResult.AutoSize = true;
            this.lblResult.BackColor = System.Drawing.Color.Transparent;
            this.lblResult.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblResult.Location = new System.Drawing.Point(197, 9);
            this.lblResult.MinimumSize = new System.Drawing.Size(120, 23);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(120, 23);
            this.lblResult.TabIndex = 5;
            this.lblResult.Text = "Rates:";
            // 
            // lstResult
            // 
            this.lstResult.AccessibleDescription = "Check of rates";
            this.lstResult.AccessibleName = "Rates:";
            this.lstResult.BackColor = System.Drawing.Color.White;
            this.lstResult.FormattingEnabled = true;
            this.lstResult.Location = new System.Drawing.Point(215, 39);
            this.lstResult.Name = "lstResult";
            this.lstResult.Size = new System.Drawing.Size(198, 511);
            this.lstResult.TabIndex = 7;
            this.lstResult.KeyDown += new System.Windows.Forms.KeyEventHandler(this.lstResult_KeyDown);
            // 
            // betamax
            // 
            this.AccessibleDescription = "Comparison of Betamax offshoots to rates";
            this.AccessibleName = "Betamax-Vergleich";
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.DarkGray;
            this.ClientSize = new System.Drawing.Size(420, 597);
            this.Controls.Add(this.lstResult);
            this.Controls.Add(this.lblResult);
            this.Controls.Add(this.lblCountry);
            this.Controls.Add(this.lblSort);
            this.Controls.Add(this.lstSort);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.btnSearch);
            this.Controls.Add(this.lstCountry);
            this.Controls.Add(this.lstProvider);
            this.Name = "betamax";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Betamax-Vergleich 1.0";
            this.Load += new System.EventHandler(this.betamax_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        // Events
        private void betamax_Load(object sender, EventArgs e)
        {
            this.Text = "BetaMax-Checker " + Application.ProductVersion;
            // The button's Name doubles as a mode flag: "search" makes a click compare, and any
            // other value makes it reset through new_search.
            btnSearch.Name = "search";
            // Selecting index 0 ensures lstCountry.Text and lstSort.Text are never empty when
            // criteria are taken from them.
            lstCountry.SelectedIndex = 0;
            lstSort.SelectedIndex = 0;
            try
            {
                // Runs on the UI thread during Load, so the form appears only after every download
                // has finished or failed. Parallel.Invoke collects failures into one
                // AggregateException after all actions end; the pages that did arrive stay in
                // ratesSite and are still compared.
                sites();
            }
            catch (AggregateException ex)
            {
                // Die übrigen Seiten sind geladen und werden verglichen
                MessageBox.Show("Could not load " + ex.InnerExceptions.Count + " of the providers' rate pages; they are left out.", this.Text);
            }
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            if (btnSearch.Name.Equals("search")) vergleich();
            else new_search();
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            // Close ends this form; Application.Exit then stops the message loop for any other
            // open forms as well.
            Close();
            Application.Exit();
        }

        //Select country with arrow keys and return key
        private void lstCountry_KeyDown(object sender, KeyEventArgs e)
        {
            // Keyboard route to the same operations: Return compares, Space adds the selected
            // country and type as a criterion, Delete removes it, and F3 starts over.
            if (e.KeyCode == Keys.Return) vergleich();
            else if (e.KeyCode == Keys.Space) kriterien_hinzufuegen();
            else if (e.KeyCode == Keys.Delete) kriterien_loeschen();
            else if (e.KeyCode == Keys.F3) new_search();
        }

        private void lstResult_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Result lines look like "rate (provider/country/type)", so the text after the
                // first "(" begins with the provider address; "0.012
                // (example.com/Germany/Landline)" yields "example.com/Germany/Landline)".
                String details = lstResult.Text.Substring(lstResult.Text.IndexOf("(") + 1);
                Process.Start("http://" + details.Split('/')[0].Trim());
            }
            else if (e.KeyCode == Keys.F3) new_search();

        }

        /// <summary>
        /// Builds the ranked list. It collects one rate per criterion from each page, drops
        /// providers that lack any of them, averages the rest and fills lstResult. Reads ratesSite,
        /// auswahlKriterien and storniert, and rewrites sort.
        /// </summary>
        private void vergleich()
        {
            String container = String.Empty;
            String source = String.Empty;
            String stringKeyClean = String.Empty;
            String stringKeyFull = String.Empty;
            String url = String.Empty;
            SortedList<double, string> sortliste = new SortedList<double, string>();
            SortedList<string, double> links = new SortedList<string, double>();
            List<string> sort2 = new List<string>();
            List<string> webAdressen = new List<string>();

            lstResult.Items.Clear();
            sort.Clear();
            btnSearch.Enabled = false;
            // From here on the button acts as a reset until new_search restores "search". The
            // current selection is then added unless the country was cancelled with Delete, so a
            // plain Return compares at least that one criterion.
            btnSearch.Name = "refresh";

            // Aktuelle Auswahl übernehmen, sofern für das Land nichts storniert wurde
            if (!storniert.ContainsKey(lstCountry.Text) && !storniert.ContainsKey(lstCountry.Text + "2")) kriterien_hinzufuegen();

            for (int i = 0; i < ratesSite.Count; i++)
            {
                // Works on a copy of the page with &nbsp; entities turned into spaces; ratesSite
                // itself is left unchanged.
                source = ratesSite[i].Replace("&nbsp;", " ");

                // Äquivalente zur Vorwahl der Webseite extrahieren
                url = Regex.Match(source, @"(?<=\:url""\scontent=""http\://.*?\.).*?(?=/)", RegexOptions.IgnoreCase).Value.Trim();
                webAdressen.Add(url);
                foreach (KeyValuePair<string, string> menu_auswahl in auswahlKriterien)
                {
                    stringKeyClean = menu_auswahl.Key;
                    // A "2" key is the second call type for a country; stripping the digit gives
                    // the country name as it appears on the page.
                    if (menu_auswahl.Key.EndsWith("2")) stringKeyClean = stringKeyClean.Replace("2", "").Trim();
                    // If the full name is not on the page, only its first six characters are
                    // searched, e.g. "Russian Federation" becomes "Russia". The escaped name then
                    // anchors a pattern running from the country cell to the text of the following
                    // rate cell.
                    if (source.Contains(stringKeyClean)) stringKeyFull = stringKeyClean;
                    else stringKeyFull = stringKeyClean.Substring(0, Math.Min(6, stringKeyClean.Length));
                    String regex = String.Format(@"class=""column-country"">(<a\shref=""/cheap-calls-to-{0}"">)?{0}.*?column-rate"">.*?<", Regex.Escape(stringKeyFull));

                    //Get site rates
                    MatchCollection col = Regex.Matches(source, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    // All matching rows for the country are joined one per line, so landline and
                    // mobile rows end up in one string.
                    StringBuilder b = new StringBuilder();
                    foreach (Match m in col) b.AppendLine(m.Value);
                    container = b.ToString();
                    // For landline, the mobile parts are cut out and the first remaining number,
                    // or "free*", is taken as the rate.
                    if (menu_auswahl.Value.ToLower().Equals("landline"))
                    {
                        //Entferne Mobile Informationen
                        container = Regex.Replace(container, "mobile.*?column\\-rate\">.*\\d+\\.?\\d+", "", RegexOptions.IgnoreCase | RegexOptions.Singleline).Trim();
                        //Wenn Mobile entfernt ist, ist die erste Zahl auch die Fixnet
                        container = Regex.Match(container, @"\d+(\.|\,)?\d+|free\*", RegexOptions.IgnoreCase | RegexOptions.Singleline).Value.Trim();
                    }
                    else
                    {
                        // For mobile, the match is replaced by the rate that follows the first
                        // mobile row, leaving only that number.
                        container = Regex.Replace(container, @"(class\=""column\-country"">.*?mobile.*?column\-rate"">)(\d+(\.|\,)\d+)(.*)", "$2", RegexOptions.IgnoreCase | RegexOptions.Singleline).Trim();
                        //Extrahiere letzten Wert (Siehe 's' im Parameter)
                    }

                    // Kein Tarif für das Land: Anbieter nicht vergleichen
                    if (!Regex.IsMatch(container, @"^(\d+(\.|\,)?\d+|free\*)$", RegexOptions.IgnoreCase))
                    {
                        // A provider without a valid rate for any one criterion is dropped from
                        // the ranking and its remaining criteria are skipped. Entries already put
                        // into sort for it are never summed, because its address is gone from
                        // webAdressen.
                        webAdressen.Remove(url);
                        break;
                    }

                    //Temp for Sortierung
                    string src = String.Format("{0}|{1}|{2}|{3}|{4}", stringKeyClean, menu_auswahl.Value, Math.Round(double.Parse(Regex.Replace(container, "free\\*", "0.00", RegexOptions.IgnoreCase).Replace(".", ","), new System.Globalization.CultureInfo("de-DE")), 2), Regex.Replace(container, "free\\*", "0.00", RegexOptions.IgnoreCase), url);
                    // Key fields are country, type, the rate rounded to two places, the rate as
                    // shown on the page, and the address; "free*" counts as 0.00. The rate is
                    // parsed with de-DE rules after "." becomes ",", so "1.234" gives 1.234 and
                    // then 1.23. A zero rounds to "0", which is rewritten to "0,00".
                    src = src.Replace("|0|", "|0,00|");
                    // Adding a key that is already present throws, so each combination of country,
                    // type, rate and address must occur only once.
                    sort.Add(src, url);
                }
            }

            //Teilsummen der Tarife je Anbieter bilden
            foreach (String stringAdressSite in webAdressen)
            {
                // Sums the rounded rate field of every sort entry that belongs to each remaining
                // provider; rates of 1.50 and 2.50 give 4.0.
                foreach (KeyValuePair<String, String> sortierung in sort)
                {
                    if (sortierung.Value.Equals(stringAdressSite) && !links.ContainsKey(stringAdressSite))
                        links.Add(stringAdressSite, Double.Parse(sortierung.Key.Split('|')[2]));
                    else if (sortierung.Value.Equals(stringAdressSite) && links.ContainsKey(stringAdressSite))
                        links[stringAdressSite] = links[stringAdressSite] + Double.Parse(sortierung.Key.Split('|')[2]);
                }
            }

            foreach (KeyValuePair<String, double> teilsummen in links)
            {
                // Dividing by the number of criteria gives the provider's mean rate, e.g. 4.0 / 2
                // = 2.0. Providers with an equal mean share one key and are joined with "|",
                // because SortedList keys must be unique.
                if (sortliste.ContainsKey((teilsummen.Value / auswahlKriterien.Count))) //Wert doppelt
                    sortliste[(teilsummen.Value / auswahlKriterien.Count)] = sortliste[(teilsummen.Value / auswahlKriterien.Count)] + "|" + teilsummen.Key;
                else
                    sortliste.Add((teilsummen.Value / auswahlKriterien.Count), teilsummen.Key);
            }

            // Flattens the ascending means into a list of addresses, cheapest first, with tied
            // providers kept in their joined order.
            foreach (KeyValuePair<double, string> liste in sortliste)
            {
                //Set some Double
                if (liste.Value.Contains("|"))
                    foreach (String value in liste.Value.Split('|'))
                        sort2.Add(value);
                else
                    sort2.Add(liste.Value);
            }

            // Sortieren
            if (auswahlKriterien.Count > 1)
            {
                // With several criteria the results are grouped by provider, cheapest mean first,
                // and each group lists that provider's rows in key order.
                foreach (String sort2_item in sort2)
                {
                    foreach (KeyValuePair<String, String> sortierung in sort)
                    {
                        if (sort2_item.Equals(sortierung.Value)) lstResult.Items.Add(sortierung.Key.Split('|')[3] + " (" + sortierung.Key.Split('|')[4] + "/" + sortierung.Key.Split('|')[0] + "/" + sortierung.Key.Split('|')[1] + ")");
                    }
                }
            }
            else
            {
                // With a single criterion all keys share the country and type prefix, so rows
                // appear in the string order of their rounded rate text. A row appears only if its
                // provider is in sort2.
                foreach (KeyValuePair<String, String> sortierung in sort)
                {
                    foreach (String sort2_item in sort2)
                    {
                        if (sort2_item.Equals(sortierung.Value)) lstResult.Items.Add(sortierung.Key.Split('|')[3] + " (" + sortierung.Key.Split('|')[4] + "/" + sortierung.Key.Split('|')[0] + "/" + sortierung.Key.Split('|')[1] + ")");
                    }
                }
            }

            // Select list item
            if (lstResult.Items.Count > 0) lstResult.SelectedIndex = 0;
            // The button is re-enabled and focus moves to the results, so Return on the selected
            // first row opens that provider.
            btnSearch.Enabled = true;
            lstResult.Focus();
        }

        /// <summary>
        /// Resets criteria, cancellations and results and returns the button to compare mode. The
        /// downloaded pages stay, so the next comparison needs no new downloads.
        /// </summary>
        private void new_search()
        {
            lstResult.Items.Clear();
            auswahlKriterien.Clear();
            storniert.Clear();
            btnSearch.Name = "search";
            lstCountry.SelectedIndex = 0;
            lstSort.SelectedIndex = 0;
            lstSort.Focus();
        }

        private void lstSort_KeyDown(object sender, KeyEventArgs e)
        {
            // Gives the type list the same F3 reset as the other lists.
            if (e.KeyCode == Keys.F3) new_search();
        }

        //Query for the website with calling charges, via Web Client      
        public void sites()
        {
            // Each action downloads one provider's full rate list, HTML-decodes it and appends it
            // to ratesSite. A failed download adds nothing and the other downloads continue.
            Parallel.Invoke(
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://12voip.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://actionvoip.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://bestvoipreselling.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://browsercalls.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://calleasy.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://cheapvoip.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://dialnow.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://easyvoip.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://freecall.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://freevoipdeal.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://internetcalls.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://intervoip.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://jumblo.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://justvoip.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://lowratevoip.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://poivy.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://powervoip.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://rynga.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://sipdiscount.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://smartvoip.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://smsdiscount.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://smslisto.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://telbo.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voicetrading.com/calling-rates"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipbuster.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipbusterpro.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipcheap.co.uk/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipcheap.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipdiscount.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipgain.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipraider.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipstunt.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipwise.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipyo.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipzoom.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://webcalldirect.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://budgetvoipcall.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://call2india.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://callingcredit.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://callpirates.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://cheapbuzzer.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://cheapvoipcall.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://cosmovoip.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://dialcheap.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://discountcalling.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://easycallback.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://frynga.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://globalfreecall.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://megavoip.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://mexicobarato.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://nairacalls.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://netappel.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://nonoh.net/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://panggilanmalaysia.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://pennyconnect.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://pinoydialer.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://rebvoice.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://scydo.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://stuntcalls.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipblast.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipblazer.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipcaptain.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipchief.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipjumper.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipmove.com/calling_rates/all"))),
           () => this.ratesSite.Add(HttpUtility.HtmlDecode(new WebClient().DownloadString("http://voipsmash.com/calling_rates/all"))));
       }

        /// <summary>
        /// Adds the selected country and type as a criterion. The first type goes under the country
        /// name and a different second type under the name plus "2". Example: Germany/Landline and
        /// then Germany/Mobile give "Germany" and "Germany2"; repeating either adds nothing and
        /// plays no sound.
        /// </summary>
        private void kriterien_hinzufuegen()
        {
            pl = new SoundPlayer();
            pl.Stream = global::betamax.Properties.Resources.ResourceManager.GetStream("add");
            // The second test covers a deleted plain key while "2" still holds the same type, so
            // that pair is not added again under the plain key.
            if (!auswahlKriterien.ContainsKey(lstCountry.Text) && !(auswahlKriterien.ContainsKey(lstCountry.Text + "2") && auswahlKriterien[lstCountry.Text + "2"].Equals(lstSort.Text)))
            {
                auswahlKriterien.Add(lstCountry.Text, lstSort.Text);
                pl.Play();
            }
            else if (auswahlKriterien.ContainsKey(lstCountry.Text) && !auswahlKriterien[lstCountry.Text].Equals(lstSort.Text) && !auswahlKriterien.ContainsKey(lstCountry.Text + "2"))
            {
                auswahlKriterien.Add(lstCountry.Text + "2", lstSort.Text);
                pl.Play();
            }
        }

        /// <summary>
        /// Removes the criterion that matches both the selected country and type and records it in
        /// storniert. Only countries whose plain key still exists are considered.
        /// </summary>
        private void kriterien_loeschen()
        {
            pl = new SoundPlayer();
            pl.Stream = global::betamax.Properties.Resources.ResourceManager.GetStream("del1");
            if (auswahlKriterien.ContainsKey(lstCountry.Text))
            {
                // A missing "2" key, or a cancellation already recorded under the same key,
                // throws; the empty catch ends the method without sound. In the second case the
                // criterion has already been removed.
                try
                {
                    if (auswahlKriterien[lstCountry.Text].Equals(lstSort.Text))
                    {
                        auswahlKriterien.Remove(lstCountry.Text);
                        storniert.Add(lstCountry.Text, lstSort.Text);
                        pl.Play();
                    }
                    else if (auswahlKriterien[lstCountry.Text + "2"].Equals(lstSort.Text))
                    {
                        // Reached when the plain entry holds the other type; the "2" lookup on the
                        // line above throws if that key does not exist.
                        auswahlKriterien.Remove(lstCountry.Text + "2");
                        storniert.Add(lstCountry.Text + "2", lstSort.Text);
                        pl.Play();
                    }
                }
                catch { } //Not important
            }
        }
    }
}
