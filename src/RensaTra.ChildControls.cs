/*
 * Builds this web part's child controls on each request. It reads switches from the query string
 * and from the pipe-separated _Options. When a page size is set it adds previous/next pager links
 * and a hidden page-number field. When a search filter setting is present it parses that
 * semicolon-separated setting into a toolbar: each entry gets a label plus a drop-down, a radio
 * tab set or a text box. The parsed field name, preset, comparison and AND/OR joiner go into
 * parallel arrays indexed by entry position, which the wired click handlers and other class
 * members read later.
 */
using System;
using System.Web;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Globalization;

namespace SeltaNia
{
    public partial class RensaTra : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Builds the paging controls and the search filter toolbar of the web part.
        /// </summary>
        protected override void CreateChildControls()
        {
            // When disabled, the early return adds no pager or toolbar controls at all, and the
            // trace and paging flags below keep whatever values they already had.
            isDisabled = this.Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled");

            if (isDisabled)
            {
                return;
            }

            trace = this.Page.Request.QueryString["AEtrace"] == "1";
            // An AEtrace value other than "1" is parsed as a numeric trace level; a non-numeric
            // value makes int.Parse throw.
            if ((this.Page.Request.QueryString["AEtrace"] != null) && (!trace))
                aeTrace = int.Parse(this.Page.Request.QueryString["AEtrace"]);

            isTile = HttpContext.Current.Request.QueryString["wp"] != null;

            isSPFx = !string.IsNullOrEmpty(this.Page.Request.QueryString["ifr"]);

            // Each entry is name=value; an entry with no "=" (or "=" at position 0) keeps its
            // whole text as the name and an empty value. Only "trace" is acted on: "1" turns trace
            // on, "2" turns both trace and fullTrace on, and any other value turns trace off,
            // overriding the AEtrace=1 switch read above.
            foreach (string s in _Options.Split('|'))
            {
                string o = s;
                string p = "";
                int i = o.IndexOf("=");
                if (i > 0)
                {
                    p = o.Substring(i + 1);
                    o = o.Substring(0, i);
                }
                switch (o.ToLower())
                {
                    case "trace":
                        trace = p == "1";
                        fullTrace = p == "2";
                        if (fullTrace)
                            trace = true;
                        break;
                }
            }

            // paging controls
            pageSize = _PageSize;
            // The pagesize query parameter only overrides the configured size in tile mode, i.e.
            // when a wp parameter is present.
            if (isTile && (HttpContext.Current.Request.QueryString["pagesize"] != null))
                pageSize = int.Parse(HttpContext.Current.Request.QueryString["pagesize"]);

            // A size of zero or less turns paging off, so none of the pager controls are created.
            paging = pageSize > 0;
            if (paging)
            {
                prev.ID = "AEDRprev";
                prev.Text = "<";
                prev.Click += new EventHandler(this.PagerPrev_Click);
                prev.CausesValidation = false;
                prev.CssClass = "AEDRpager";
                prev.Attributes.Add("style", "font:bold 12pt Consolas;text-decoration:none");
                this.Controls.Add(prev);
                pager.Text = "pager";
                this.Controls.Add(pager);
                next.ID = "AEDRnext";
                next.Text = ">";
                next.Click += new EventHandler(this.PagerNext_Click);
                next.CausesValidation = false;
                next.CssClass = "AEDRpager";
                next.Attributes.Add("style", "font:bold 12pt Consolas;text-decoration:none");
                this.Controls.Add(next);
                // The hidden field carries the current page number across postbacks via view
                // state.
                tboxPageNbr = new HiddenField();
                tboxPageNbr.EnableViewState = true;
                this.Controls.Add(tboxPageNbr);
            }

            // toolbar
            searchFilterSetting = _SearchFilter;
            if (this.Page.Request.QueryString["searchfilter"] != null)
                searchFilterSetting = this.Page.Request.QueryString["searchfilter"];

            if (!string.IsNullOrEmpty(searchFilterSetting))
            {
                // A useragent query parameter replaces the real agent but is not lowercased, so an
                // override containing "Chrome/" does not count as Chrome.
                string agent = (HttpContext.Current.Request.UserAgent ?? "").ToLower();
                string ua = HttpContext.Current.Request.QueryString["useragent"];
                if (!string.IsNullOrEmpty(ua))
                    agent = ua;
                bool isChrome = agent.Contains("chrome/");
                if (trace)
                    dmp = dmp + "<li>UserAgent=" + HttpUtility.HtmlEncode(agent) + "|Chrome=" + isChrome;
                searchFilter = searchFilterSetting;
                string buttonName = "Search";
                string button2 = "";

                string divstyle = "background-color:#f3f3f3; width:100%; padding:3px; margin-top:5px; margin-bottom:4px;clear:both";
                // The "*" is left in place, so a setting like "*Status=A,B" also makes its first
                // entry a tab set below.
                if (searchFilter.StartsWith("*"))
                    divstyle = "margin-top:5px; margin-bottom:4px;clear:both";

                bool isNotSPMode = false;
                // A leading "!" is removed before suffix parsing and later forces the search
                // button to be the form's default button.
                if (searchFilter.StartsWith("!"))
                {
                    isNotSPMode = true;
                    searchFilter = searchFilter.Substring(1);
                }


                // Suffixes are cut from the right: /style= first, then /reset=, then /button=, so
                // the setting must read entries/button=.../reset=.../style=...; any other order
                // leaves one suffix inside another's value. A marker at position 0 is ignored.
                int x = searchFilter.IndexOf("/style=");
                if (x > 0)
                {
                    divstyle = searchFilter.Substring(x + 7);
                    searchFilter = searchFilter.Substring(0, x);
                }

                if (searchFilter.Contains("/reset="))
                {
                    x = searchFilter.IndexOf("/reset=");
                    button2 = searchFilter.Substring(x + 7);
                    searchFilter = searchFilter.Substring(0, x);
                }
                // Without /button= the name stays "Search"; "/button=" with an empty value clears
                // it, which makes every combo and text box post back on change and suppresses the
                // search button.
                if (searchFilter.Contains("/button="))
                {
                    x = searchFilter.IndexOf("/button=");
                    buttonName = searchFilter.Substring(x + 8);
                    searchFilter = searchFilter.Substring(0, x);
                }

                this.Controls.Add(new LiteralControl("<p class=AEDRsearchbox style='" + HttpUtility.HtmlAttributeEncode(divstyle) + "'>"));

                // All four arrays come from the same split, so they share a length; the loop then
                // overwrites each slot with the parsed field, preset, comparison and joiner.
                sFilter = searchFilter.Split(';');
                sPreset = searchFilter.Split(';');
                sCompar = searchFilter.Split(';');
                sOperat = searchFilter.Split(';');
                for (int f = 0; f < sFilter.Length; f++)
                {
                    // Label
                    Label l = new Label();
                    l.ID = "AEDRtboxlbl" + f;
                    if (f > 0)
                        l.Text = "&nbsp;&nbsp;";

                    string field = sFilter[f];
                    string preset = "";
                    // comboIsBoolean, combo and tbox are indexed by the same position f as the
                    // split arrays.
                    comboIsBoolean[f] = false;
                    string label = "";
                    // An entry reads [label|]field[:width] with an optional operator and =preset.
                    // Example "Qty|Qty>=5:80": label "Qty", width "80", field "Qty>=5"; below, the
                    // preset becomes "5" and the field "Qty>", whose trailing ">" is then taken as
                    // the comparison.
                    if (field.Contains("|"))
                    {
                        int equ = field.IndexOf("|");
                        label = field.Substring(0, equ);
                        field = field.Substring(equ + 1);
                    }
                    string width = "";
                    // Everything after the first colon is the width, so the field and preset text
                    // must not contain a colon.
                    if (field.Contains(":"))
                    {
                        int equ = field.IndexOf(":");
                        width = field.Substring(equ + 1);
                        field = field.Substring(0, equ);
                    }
                    
                    // A trailing operator with no preset, as in "Qty<", stores "<" and shows " <"
                    // after the label; without one, the comparison is "=" and the label ends in
                    // ":".
                    sCompar[f] = "=";
                    string compar = ":";
                    if (field.EndsWith(">"))
                    {
                        sCompar[f] = ">";
                        field = field.Substring(0, field.Length - 1);
                        compar = " >";
                    }
                    else if (field.EndsWith("<"))
                    {
                        sCompar[f] = "<";
                        field = field.Substring(0, field.Length - 1);
                        compar = " <";
                    }
                    else if (field.EndsWith(">="))
                    {
                        sCompar[f] = ">=";
                        field = field.Substring(0, field.Length - 2);
                        compar = " >=";
                    }
                    else if (field.EndsWith("<="))
                    {
                        sCompar[f] = "<=";
                        field = field.Substring(0, field.Length - 2);
                        compar = " <=";
                    }
                    if (field.Contains("="))
                    {
                        int equ = field.IndexOf("=");
                        preset = field.Substring(equ + 1);
                        field = field.Substring(0, equ);
                        // an operator before the preset's "=", as in "Date>=5", is the field's operator
                        if (field.EndsWith(">") || field.EndsWith("<"))
                        {
                            sCompar[f] = field.Substring(field.Length - 1);
                            field = field.Substring(0, field.Length - 1);
                            compar = " " + sCompar[f];
                        }
                        // replace preset tokens
                        if (preset.Contains("{uid}"))
                        {
                            string s2 = HttpContext.Current.User.Identity.Name;
                            if (s2.Contains("@"))
                                s2 = s2.Split('@')[0];
                            else if (s2.Contains("\\"))
                                s2 = s2.Split('\\')[1];
                            if (trace)
                                dmp = dmp + "<li>preset {uid}=" + s2;
                            if (!string.IsNullOrEmpty(s2))
                                preset = preset.Replace("{uid}", s2);
                        }
                        else if (preset.Contains("{username}"))
                        {
                            SPUser u = null;
                            try
                            {
                                u = SPContext.Current.Web.CurrentUser;
                                if (u != null)
                                {
                                    if (trace)
                                        dmp = dmp + "<li>preset {username}=" + u.Name + "|" + u.LoginName;
                                    preset = preset.Replace("{username}", u.Name);
                                }
                            }
                            catch (Exception e3)
                            {
                                if (trace)
                                    lit = lit + "<br>User Info Error: " + e3.Message;
                            }
                        }
                        else if (preset.Contains("{today}"))
                        {
                            // The invariant "d" format gives month/day/year, e.g. 03/15/2024.
                            preset = preset.Replace("{today}", DateTime.Today.ToString("d", CultureInfo.InvariantCulture));
                        }
                        else if (preset.Contains("{today+"))
                        {
                            // The offset is read from position 7 up to the last character, so the
                            // token must be the whole preset: "{today+7}" yields "7", and the
                            // preset becomes the date seven days ahead. A non-numeric or
                            // out-of-range offset makes short.Parse throw.
                            string s = preset.Substring(7, preset.Length - 8);
                            if (trace)
                                dmp = dmp + "<li>nbrDays=" + HttpUtility.HtmlEncode(s);
                            short days = short.Parse(s);
                            DateTime dt = DateTime.Today;
                            preset = dt.AddDays(days).ToString("d", CultureInfo.InvariantCulture);
                        }
                        else if (preset.Contains("{today-"))
                        {
                            string s = preset.Substring(7, preset.Length - 8);
                            if (trace)
                                dmp = dmp + "<li>nbrDays=" + HttpUtility.HtmlEncode(s);
                            short days = short.Parse(s);
                            DateTime dt = DateTime.Today;
                            preset = dt.AddDays(-days).ToString("d", CultureInfo.InvariantCulture);
                        }
                        else if (preset.Contains("{year}"))
                        {
                            preset = preset.Replace("{year}", DateTime.Today.Year.ToString());
                        }
                        else if (preset.Contains("{month}"))
                        {
                            preset = preset.Replace("{month}", DateTime.Today.Month.ToString());
                        }
                        else if (preset.Contains("{day}"))
                        {
                            preset = preset.Replace("{day}", DateTime.Today.Day.ToString());
                        }
                    }
                    else if (field.TrimStart('+').StartsWith("@") && (HttpContext.Current.Request.QueryString[field.TrimStart('+').Substring(1)] != null))
                        preset = HttpContext.Current.Request.QueryString[field.TrimStart('+').Substring(1)];

                    // A leading "+" makes this entry join the filter with OR instead of AND, and
                    // it is stripped before the field name is stored.
                    sOperat[f] = "AND";
                    if (field.StartsWith("+"))
                    {
                        field = field.Substring(1);
                        sOperat[f] = "OR";
                    }
                    sFilter[f] = field;
                    sPreset[f] = preset;

                    string lbl = field;
                    // The marker characters are dropped from the displayed name; an explicit label
                    // replaces the name entirely.
                    if (field.StartsWith("@") || field.StartsWith("!") || field.StartsWith("&"))
                        lbl = lbl.Substring(1);
                    if (!string.IsNullOrEmpty(label))
                        lbl = label;
                    l.Text = l.Text + HttpUtility.HtmlEncode(lbl) + HttpUtility.HtmlEncode(compar) + "&nbsp;";
                    l.EnableViewState = false;
                    // Tab-set entries get no label.
                    if (!field.StartsWith("*"))
                        this.Controls.Add(l);
                    // One value list is added per entry, even for text boxes, so comboValues stays
                    // aligned with f.
                    comboValues.Add(new ArrayList());
                    if (field.StartsWith("@") || field.StartsWith("&"))
                    {
                       // "@Type" or "&Typ" is stored as "@File_x0020_Type" or "&File_x0020_Type",
                       // SharePoint's internal name for the file type column, keeping the marker
                       // character.
                       if (field.Substring(1)=="Type" || field.Substring(1)=="Typ")
                        {
                            sFilter[f] = field.Substring(0, 1) + "File_x0020_Type";
                        }
                        combo[f] = new DropDownList();
                        combo[f].ID = "AEDR" + this.ID + "combo" + f;
                        combo[f].AutoPostBack = String.IsNullOrEmpty(buttonName);
                        if (width != "")
                            combo[f].Width = int.Parse(width);
                        combo[f].EnableViewState = true;
                        // Presets apply only on first load, so after a postback the posted
                        // selection is kept.
                        if ((preset != "") && (!this.Page.IsPostBack))
                        {
                            combo[f].SelectedValue = preset;
                            if (trace)
                                dmp = dmp + "<li>Filter Preset=" + HttpUtility.HtmlEncode(preset);
                        }
                        // A leading "&" marks the drop-down as boolean; "@" marks a plain one.
                        comboIsBoolean[f] = field.StartsWith("&");
                        this.Controls.Add(combo[f]);
                    }
                    else if (field.StartsWith("*"))
                    { // bootstrap tabset
                        hasTabs = true;

                        radio = new RadioButtonList();
                        radio.ID = "AEDR" + this.ID + "tab";
                        radio.AutoPostBack = true;
                        radio.EnableViewState = true;
                        radio.RepeatColumns = 9;
                        radio.CssClass = "tabset";
                        field = field.Substring(1);
                        tabColumn = field;
                        // The preset lists the tabs, separated by commas. A trailing "!" marks the
                        // tab stored in tabColumn2, with the last such tab winning. "¬" stands for
                        // a comma inside a tab, and "¦" splits value from display text: "B¦Open!"
                        // gives tabColumn2 "B¦Open", value "B", text "Open".
                        string[] s = preset.Split(',');
                        for (int p = 0; p < s.Length; p++)
                        {
                            if (s[p].EndsWith("!"))
                            {
                                s[p] = s[p].Replace("!", "");
                                tabColumn2 = s[p];
                                if (trace)
                                    dmp = dmp + "<li>tabcolumn2=" + HttpUtility.HtmlEncode(tabColumn2);
                            }
                            s[p] = s[p].Replace("¬", ",");
                            string v = s[p];
                            string t = s[p];
                            if (v.Contains("¦"))
                            {
                                int i = v.IndexOf("¦");
                                t = v.Substring(i + 1);
                                v = v.Substring(0, i);
                            }
                            radio.Items.Add(new ListItem(HttpUtility.HtmlEncode(t), v));
                            // The first tab is selected by default; the radio list's view state
                            // then carries the user's choice across postbacks.
                            if (p==0)
                                radio.Items[0].Selected = true;
                        }
                        this.Controls.Add(radio);
                    }
                    else
                    {
                        tbox[f] = new TextBox();
                        tbox[f].ID = "AEDR" + this.ID + "tbox" + f;
                        tbox[f].AutoPostBack = String.IsNullOrEmpty(buttonName);
                        tbox[f].CssClass = "ms-input";
                        tbox[f].Columns = 16;
                        // With view state off, the text still comes back from the posted form data
                        // on postback, but the preset is only applied on first load.
                        tbox[f].EnableViewState = false;
                        if ((preset != "") && (!this.Page.IsPostBack))
                        {
                            tbox[f].Text = preset;
                            if (trace)
                                dmp = dmp + "<li>Filter Preset=" + HttpUtility.HtmlEncode(preset);
                        }

                        if (width != "")
                            tbox[f].Width = int.Parse(width);
                        // A query parameter named after the field overrides the text on every
                        // request, postbacks included.
                        if (HttpContext.Current.Request.QueryString[field] != null)
                            tbox[f].Text = HttpContext.Current.Request.QueryString[field];
                        this.Controls.Add(tbox[f]);
                    }
                }
                // The search button is not added when a tab set is present, since the tabs post
                // back by themselves.
                if (!string.IsNullOrEmpty(buttonName) && !hasTabs)
                {
                    this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
                    Button but = new Button();
                    but.ID = "AEDRFilterButton";
                    but.Text = " " + buttonName + " ";
                    but.CssClass = "UserButton";
                    but.Click += new EventHandler(FilterButton_Click);
                    this.Controls.Add(but);
                    // When "!" was given, or in Chrome outside edit mode, this button becomes the
                    // form's default, so pressing Enter in a text box runs the filter.
                    bool isEditMode = SPContext.Current.FormContext.FormMode == SPControlMode.Edit;
                    if (isNotSPMode || (isChrome && (!isEditMode)))
                        this.Page.Form.DefaultButton = but.UniqueID;
                }
                if (!string.IsNullOrEmpty(button2))
                {
                    // The reset button is client-side only: it calls resetAEDRfilter from the
                    // embedded reset.js with this web part's ID and a flag, 1 to refresh or 0 when
                    // the "/norefresh" suffix was given.
                    int refresh = 1;
                    if (button2.EndsWith("/norefresh"))
                    {
                        button2 = button2.Replace("/norefresh", "");
                        refresh = 0;
                    }
                    if (trace)
                        dmp = dmp + "<li>Search Filter Reset: WP Control ID=" + this.ID;
                    this.Controls.Add(new LiteralControl("&nbsp;<input class=\"UserButton\" type=\"button\" onclick='resetAEDRfilter(\"" + this.ID + "\"," + refresh + ")' value='" + HttpUtility.HtmlAttributeEncode(button2) + "' />"));
                    this.Page.ClientScript.RegisterClientScriptResource(this.GetType(), "SeltaNia.reset.js");
                }
                 // This check sits inside the toolbar block, so the reload button only appears
                 // when a search filter is configured.
                 if (!string.IsNullOrEmpty(reloadButton))
                {
                    this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
                    Button but = new Button();
                    but.ID = "AEDRReloadButton";
                    but.Text = " " + reloadButton + " ";
                    but.CssClass = "UserButton";
                    but.Click += new EventHandler(ReloadButton_Click);
                    this.Controls.Add(but);
                }
                this.Controls.Add(new LiteralControl("</p>"));
            }
            // This is a plain substring test on _Options, separate from the option loop above, and
            // it registers an icon stylesheet.
            if (_Options.Contains("fontawesome=1"))
                CssRegistration.Register("//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css");
        }
    }
}
