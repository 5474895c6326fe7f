/*
 * Builds one web part's rollup of list items across a site collection. It runs a cross-list site
 * data query and caches the resulting DataTable per part, user and host context. It then adds
 * DateTime shadow columns, reduces lookup values to their text, fills the filter combos and builds
 * a DataView row filter from the search boxes and a token-expanded property filter. A render loop
 * walks the filtered view, opens each item's web and list, applies per-site and per-library
 * limits, include and exclude paths, access checks and paging, and writes HTML per item. Output
 * and trace text go to fields on source and settings.part, and the part's count and source.pCount
 * counters drive paging and the item limit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Web;
using System.Collections;
using System.Web.Caching;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

namespace SeltaNia
{
    public partial class RensaTra : System.Web.UI.WebControls.WebParts.WebPart
    {
    private sealed partial class SiteDataRollup
    {
    /// <summary>
    /// Runs the whole pipeline in one call and reports everything through side effects on source
    /// and settings.part. It needs siteColl, source.query and settings prepared beforehand and a
    /// live request, since SPContext.Current and HttpContext.Current are read directly. It exits
    /// early at aeTrace thresholds, after a combo fill or bind error, after a query or filter
    /// expression error, and after counting in KPI mode.
    /// </summary>
    public void Execute()
    {
        // A siteColl of the form "current/<template>" stays in the current site collection but
        // limits the query to lists of one server template. Example: "current/101" gives listID
        // "101", because Substring(8) drops the eight characters of "current/". The Lists element
        // then reads ServerTemplate="101" followed by the text held in maxNbrOfLists.
        if (siteColl.StartsWith("current/"))
        {
            source.listID = siteColl.Substring(8);
            // This assignment replaces whatever Lists value the query held before, so the template
            // restriction decides which lists are searched.
            source.query.Lists = "<Lists ServerTemplate=\"" + source.listID + "\" " + source.maxNbrOfLists + "/>";

            // For template "103" the URL field is requested as well, because the render loop later
            // reads that template's display text from the URL column and splits it at its comma.
            if (source.listID == "103")
            {
                source.query.ViewFields += "<FieldRef Name='URL' />";
            }
            source.mySite = SPContext.Current.Site;
        }
        else if (siteColl != "current")
        {
            // Any other value than "current" is taken as a site collection URL and opened as a new
            // SPSite; plain "current" uses the context site below.
            source.mySite = new SPSite(siteColl);
        }
        else
        {
            source.mySite = SPContext.Current.Site;
        }

        // siteUrl is the URL of the chosen site collection's root; the render loop reuses it to
        // build viewer page links.
        string siteUrl = source.mySite.Url;

        if (settings.part.trace) { settings.part.dmp += "<br>Site Url=" + siteUrl; }
        // aeTrace works as a stage gate. Here and at the later checks for 103 through 109, the
        // method returns as soon as the pipeline reaches a stage number above the configured
        // value, keeping only the output written so far.
        if (settings.part.aeTrace < 102) { return; }

        // The root web is opened once and disposed when the block ends; per-item webs are opened
        // later from web.Site by their WebId.
        using (SPWeb web = source.mySite.OpenWeb())
        {
            // The cache key joins the part ID, the siteColl text, "_" plus the current user's ID
            // when a user is set, and the ifr or tile query string value in SPFx or tile mode.
            // Each such context therefore caches its own result. Example: part ID "p1", siteColl
            // "current", user 7 and neither host mode give "AEDocsp1current_7".
            string lCacheID = "AEDocs" + settings.part.ID + siteColl;
            if (source.user != null) { lCacheID += "_" + source.user.ID; }
            if (settings.part.isSPFx)
            {
                lCacheID += HttpContext.Current.Request.QueryString["ifr"];
            }
            else if (settings.part.isTile)
            {
                lCacheID += HttpContext.Current.Request.QueryString["tile"];
            }
            // Cache lifetime in minutes. A "cache" query string parameter overrides the configured
            // value for this request, and 0 turns caching off for both the query result and the
            // user data lookups.
            int lDuration = settings.part._CacheDuration;

            if (settings.part.Page.Request.QueryString["cache"] != null)
            {
                // int.Parse throws on a non-numeric value, and this line sits before the try
                // block, so such an exception leaves Execute.
                lDuration = int.Parse(settings.part.Page.Request.QueryString["cache"]);
            }
            // resetCache removes the entry for this key before the lookup below, so the query runs
            // again on this request.
            if (source.resetCache)
            {
                if (HttpContext.Current.Cache[lCacheID] != null)
                {
                    HttpContext.Current.Cache.Remove(lCacheID);
                    if (settings.part.trace) { settings.part.dmp += "<li>Cache flushed"; }
                }
            }
            // step records how far the try block got; the catch uses it to pick the message and
            // decide whether to stop before rendering.
            int step = 1;
            try
            {
                DataTable myData;
                // The query runs when nothing is cached or when caching is off. With lDuration 0
                // an existing entry is removed too, so a later request cannot be served from it.
                if (HttpContext.Current.Cache[lCacheID] == null || lDuration == 0)
                {
                    if (HttpContext.Current.Cache[lCacheID] != null)
                    {
                        HttpContext.Current.Cache.Remove(lCacheID);
                    }
                    step = 2;
                    myData = web.GetSiteData(source.query);
                    if (lDuration > 0)
                    {
                        // The table is copied into the cache and copied again on every read, so
                        // the shadow columns and value rewrites made below only touch this
                        // request's working table. The entry expires lDuration minutes after
                        // insertion with no sliding expiration.
                        HttpContext.Current.Cache.Insert(lCacheID, myData.Copy(), null,
                            System.DateTime.Now.AddMinutes(lDuration),
                            System.TimeSpan.Zero);
                        if (settings.part.trace) { settings.part.dmp += "<br>Data added to cache.."; }
                    }
                }
                else
                {
                    if (settings.part.trace) { settings.part.dmp += "<br>fetching Data from cache  using " + lCacheID; }
                    myData = ((DataTable)HttpContext.Current.Cache[lCacheID]).Copy();
                }
                if (settings.part.trace) { settings.part.dmp += "<li>Items returned=" + myData.Rows.Count; }
                if (settings.part.aeTrace < 103) { return; }

                // Date Columns must be stored as DateTime too for filtering to work:
                step = 31;

                if (settings.part.trace)
                {
                    foreach (DataColumn dataCol in myData.Columns)
                    {
                        settings.part.dmp += "<br>- " + dataCol.ColumnName;
                    }
                }

                try
                {
                    // Each shadow column is named by appending "2" to its source column, e.g.
                    // Modified becomes Modified2. Created2, Modified2 and Expires2 are added when
                    // missing, plus one for each name in source.dateColumns. Later filters and
                    // date combos refer to these names. A failure here is only noted in dmp and
                    // the pipeline continues.
                    if (!myData.Columns.Contains("Created2"))
                    {
                        DataColumn col = new DataColumn();
                        col.DataType = System.Type.GetType("System.DateTime");
                        col.ColumnName = "Created2";
                        myData.Columns.Add(col);
                        if (settings.part.trace) { settings.part.dmp += "<br>- Created2 added"; }
                    }
                    if (!myData.Columns.Contains("Modified2"))
                    {
                        DataColumn col = new DataColumn();
                        col.DataType = System.Type.GetType("System.DateTime");
                        col.ColumnName = "Modified2";
                        myData.Columns.Add(col);
                    }
                    if (!myData.Columns.Contains("Expires2"))
                    {
                        DataColumn col = new DataColumn();
                        col.DataType = System.Type.GetType("System.DateTime");
                        col.ColumnName = "Expires2";
                        myData.Columns.Add(col);
                        if (settings.part.trace) { settings.part.dmp += "<br>- Expires2 added"; }
                    }
                    // date columns are found via the dateColumns array (used to display column with date format)
                    for (int d = 0; d < source.dateColumns.Count; d++)
                    {
                    if (settings.part.trace) { settings.part.dmp += "<li>adding Date Column:" + source.dateColumns[d]; }
                        if (!myData.Columns.Contains(source.dateColumns[d] + "2"))
                        {
                            DataColumn col = new DataColumn();
                            col.DataType = System.Type.GetType("System.DateTime");
                            col.ColumnName = source.dateColumns[d] + "2";
                            myData.Columns.Add(col);
                            if (settings.part.trace) { settings.part.dmp += " ..added"; }
                        }
                    }
                }
                catch (Exception exc) { settings.part.dmp += "<br>DataColumn Add Error: " + exc.Message;  }

                // fill date columns as DateTime:
                step = 32;

                if (settings.part.aeTrace < 104) { return; }

                // The DataView wraps the working table and is kept in source.dataView. Sorting and
                // the row filter apply to this view, while the combo fill below reads the
                // unfiltered myData rows.
                source.dataView = new DataView(myData);
                step = 33;
                int rowNumber = 0;
                // First pass over every cell of every row. Date columns get their DateTime shadow
                // filled, and for custom grouping the group column's lookup values are cut down to
                // their text.
                foreach (DataRowView rowView in source.dataView)        
                {
                    foreach (DataColumn col in rowView.Row.Table.Columns)
                    {
                        // Columns are matched by Caption; DataColumn defaults the caption to the
                        // column name.
                        string colName = col.Caption;
                        // Created, Modified and Expires always count as date columns, and names in
                        // source.dateColumns add to them. The shadow columns themselves, e.g.
                        // "Created2", do not match, so they are only written here and never
                        // parsed.
                        bool isDateColumn = colName == "Created" || colName == "Modified" || colName == "Expires";
                        // check for more date columns:
                        for (int d = 0; d < source.dateColumns.Count; d++)
                        {
                            if (colName == source.dateColumns[d].ToString()) { isDateColumn = true; }
                        }
                        if (rowNumber == 0 && settings.part.fullTrace) { settings.part.dmp += "<br>DateColumn check:" + colName + "=" + isDateColumn; }
                        if (isDateColumn)
                        {
                            if (rowNumber == 0 && settings.part.fullTrace) { settings.part.dmp += "<br>Date Filter:" + colName; }
                            try
                            {
                                if (rowView[colName] != null)
                                {
                                    if (!string.IsNullOrEmpty(rowView[colName].ToString()))
                                    {
                                        string lDate = rowView[colName].ToString();
                                        if (settings.part.fullTrace) { settings.part.dmp += "=" + lDate; }
                                        // Values can carry a prefix ending in ";#"; only the text
                                        // after the first ";#" is parsed. DateTime.Parse uses the
                                        // current culture. A value that does not parse lands in
                                        // the catch, which writes a message to lit and leaves that
                                        // shadow cell empty.
                                        if (lDate.Contains(";#"))
                                        {
                                            int sepPos = lDate.IndexOf(";#");
                                            lDate = lDate.Substring(sepPos + 2);
                                        }

                                        // here the DateTime column is calculated:
                                        System.DateTime dt = DateTime.Parse(lDate);
                                        // The parsed value is written through the row view into
                                        // the shadow column of the same row.
                                        rowView[colName + "2"] = dt;
                                    }
                                }
                            }
                            catch(Exception exc) { settings.part.lit += "<br>Date Column Error: " + exc.Message; }
                        }
                        else if (settings.groupByCustom && colName == settings.groupByCustomColumn && !string.IsNullOrEmpty(rowView[colName].ToString()))
                        {
                            // Lookup values: trim id to attain clean description field
                            string gb = rowView[colName].ToString();
                            if (settings.part.fullTrace) { settings.part.dmp += "<br>Check GroupBy=" + gb; }
                            // The group column is rewritten only when ";#" appears after the first
                            // character. Example: "3;#Finance" becomes "Finance", so sorting and
                            // group headers work on the display text instead of the ID prefix.
                            if (gb.IndexOf(";#") > 0)
                            {
                                int ndt = gb.IndexOf(";#");
                                rowView[colName] = gb.Substring(ndt + 2);
                            }
                        }    
                    }
                }

                // sort depending on options used for docs
                step = 35;
                // Sorting puts equal group values next to each other, which the render loop needs
                // because it starts a new group header whenever the value changes from the
                // previous item's. Only one sort applies, in the order sites, libraries, custom
                // column.
                if (source.groupBySites)
                {
                    source.dataView.Sort = " WebId ASC";
                }
                else if (settings.groupByLibraries)
                {
                    source.dataView.Sort = " WebId ASC, ListID ASC";
                }
                else if (settings.groupByCustom)
                {
                    // Example: groupByCustomColumn "Category" produces the sort text " Category
                    // ASC".
                    source.dataView.Sort = " " + settings.groupByCustomColumn + " ASC";
                }

                // myFilter collects the search-box part of the row filter; the property filter is
                // joined to it with AND further down.
                string myFilter = "";
                // Combos are filled and search conditions built only when search filter
                // definitions exist and the query returned at least one row; with no rows this
                // whole block is skipped.
                if (!string.IsNullOrEmpty(settings.part.searchFilter) && myData.Rows.Count > 0)
                {
                    string emptyCombo = "";
                    // The AESV_EmptyCombo app setting sets the text of the "no selection" entry,
                    // an empty string otherwise. The same value is later compared with the
                    // selected value to mean "no filter at this position".
                    string emptyComboAppSetting = ConfigurationSettings.AppSettings["AESV_EmptyCombo"];
                    if (!string.IsNullOrEmpty(emptyComboAppSetting)) { emptyCombo = emptyComboAppSetting; }
                    // isMultiChoiceCombo is shared by all combos in this pass. Once any combo
                    // column yields a multi-value row, every combo condition built later keeps the
                    // LIKE operator instead of an exact match.
                    bool isMultiChoiceCombo = false;
                    // sFilter holds one definition per filter position ifn, and comboValues,
                    // combo, tbox, sCompar, sOperat and comboIsBoolean are read with the same
                    // index. A leading "@" or "&" marks a combo whose entries come from the
                    // returned rows.
                    for (int ifn = 0; ifn < settings.part.sFilter.Length; ifn++)
                    {
                        string colName = settings.part.sFilter[ifn];
                        if (colName.StartsWith("@") || colName.StartsWith("&"))
                        {
                            try
                            {
                                // prepare combos with existing values:
                                colName = colName.Substring(1);
                                // The empty entry is added only when the combo's list is still
                                // empty, so a list that already holds entries does not get a
                                // second one.
                                if ((settings.part.comboValues[ifn] as ArrayList).Count == 0)
                                {
                                    (settings.part.comboValues[ifn] as ArrayList).Add(emptyCombo); // space for "none"
                                }

                                // add combo values:
                                foreach (DataRow row in myData.Rows)
                                {
                                    // Reading a column the table does not have throws, and the
                                    // catch below then reports the error and ends Execute.
                                    string rowVal = row[colName].ToString();
                                    
                                    // dates combo support:
                                    if (colName == "DueDate" || colName == "StartDate")
                                    {
                                        // For DueDate and StartDate the combo shows the shadow
                                        // column's date in yyyy-MM-dd form, so several times on
                                        // the same day share one entry.
                                        rowVal = String.Format("{0:yyyy-MM-dd}", row[colName + "2"]);
                                    }
                                    
                                    // Multi-choice values arrive as ";#A;#B;#". Replacing ";#"
                                    // with "|" gives "|A|B|", trimming gives "A|B", and the split
                                    // adds A and B as separate entries when not already present.
                                    if (rowVal.StartsWith(";#") && rowVal.EndsWith(";#"))
                                    {
                                        isMultiChoiceCombo = true;

                                        // fill multi choice properties as individual items:
                                        rowVal = rowVal.Replace(";#", "|");
                                        rowVal = rowVal.Trim('|');
                                        if (settings.part.trace) { settings.part.dmp += "<li>MultichoiceCombo:" + rowVal; }
                                        string[] strMultiValue = rowVal.Split('|');
                                        for (int imc = 0; imc < strMultiValue.Length; imc++)
                                        {
                                            if (!(settings.part.comboValues[ifn] as ArrayList).Contains(strMultiValue[imc]))
                                            {
                                                if (settings.part.trace) { settings.part.dmp += "<br>MultiChoice added to Combo:" + colName + "=" + strMultiValue[imc]; }
                                                (settings.part.comboValues[ifn] as ArrayList).Add(strMultiValue[imc]);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (settings.part.trace) { settings.part.dmp += "<br>fill combo:" + rowVal + "|id=" + row["ID"].ToString(); }
                                        // Lookup values "ID;#Text" are stored as "Text¦ID;#". The
                                        // text comes first so the sorted list orders by text, and
                                        // the binding step splits at "¦" to show the text and
                                        // rebuild the value. Example: "3;#Finance" is stored as
                                        // "Finance¦3;#".
                                        if (!string.IsNullOrEmpty(rowVal) && rowVal.Contains(";#"))
                                        {
                                            int dt = rowVal.IndexOf(";#");
                                            rowVal = rowVal.Substring(dt + 2) + "¦" + rowVal.Substring(0, dt + 2);
                                        }
                                        else if (colName == "ListId")
                                        {
                                            // ListId entries are stored as "WebId¦ListId" so the
                                            // binding step can open the list's web and show the
                                            // list title.
                                            rowVal = row["WebId"] + "¦" + rowVal;
                                        }
                                        // ArrayList.Contains compares strings by value, so each
                                        // distinct entry appears once per combo.
                                        if (!(settings.part.comboValues[ifn] as ArrayList).Contains(rowVal))
                                        {
                                            (settings.part.comboValues[ifn] as ArrayList).Add(rowVal);
                                            if (settings.part.trace) { settings.part.dmp += "|added=" + rowVal; }
                                        }
                                    }
                                }
                            }
                            catch (Exception e1) 
                            {
                                settings.part.lit += "<br>Combo Fill Error: " + e1.Message;
                                if (settings.part.trace) { settings.part.dmp += "<li>Combo Fill Error:<br>" + e1.StackTrace; }
                                // A fill error ends the whole method, so no filter is applied and
                                // nothing is rendered.
                                return; 
                            }

                            // Binding runs only on the first load of the page or while the part is
                            // being edited; on other postbacks the combo items are not rebound
                            // here.
                            if (!settings.part.Page.IsPostBack || settings.part.wpEditing)
                            {
                                if (settings.part.trace) { settings.part.dmp += "<li>Combo DataBind:" + colName; }
                                try
                                {
                                    // The list is sorted before DataBind runs, so the items appear
                                    // in sorted order; an empty-string "no selection" entry sorts
                                    // to the top.
                                    settings.part.combo[ifn].DataSource = settings.part.comboValues[ifn] as ArrayList;
                                    (settings.part.comboValues[ifn] as ArrayList).Sort();
                                    settings.part.combo[ifn].DataBind();
                                    // refetch actual values from special combos
                                    foreach (System.Web.UI.WebControls.ListItem item in settings.part.combo[ifn].Items)
                                    {
                                        // After binding, each item's text and value are rewritten
                                        // by entry type. ListId entries show the list title and
                                        // carry the list GUID as value. "Text¦ID;#" entries show
                                        // the text and carry "ID;#Text". Boolean combos show the
                                        // yes and no labels for "1" and "0".
                                        if (colName == "ListId")
                                        {
                                            string txt = item.Text;
                                            if (!string.IsNullOrEmpty(txt))
                                            {
                                            if (settings.part.trace) { settings.part.dmp += "<br>ListId Combo=" + txt; }
                                            // Example: "W¦L" splits at the "¦" into web GUID W and
                                            // list GUID L. L becomes the item value, and web W is
                                            // opened only to read the list title and disposed
                                            // right after.
                                            int pos = txt.IndexOf("¦");
                                            string lid = txt.Substring(pos + 1);
                                                item.Value = lid;
                                                SPWeb tWeb = web.Site.OpenWeb(new Guid(txt.Substring(0, pos)));
                                                try
                                                {
                                                    if (settings.part.trace) { settings.part.dmp += "..site opened"; }
                                                    item.Text = tWeb.Lists[new Guid(lid)].Title;
                                                }
                                                finally { if (tWeb != null) tWeb.Dispose(); }
                                            }
                                        }
                                        else if (item.Text.Contains("¦"))
                                        {
                                            // here we read the ID out of the combo:
                                            string otext = item.Text;
                                            int pos = otext.IndexOf("¦");
                                            item.Text = otext.Substring(0, pos);
                                            // Example: "Finance¦3;#" gets the text "Finance" and
                                            // the value "3;#" + "Finance" = "3;#Finance", the
                                            // original stored form, which the exact-match filter
                                            // compares against.
                                            item.Value = otext.Substring(pos + 1) + otext.Substring(0, pos); 
                                        }
                                        else if (settings.part.comboIsBoolean[ifn])
                                        {
                                            if (item.Text == "1") { item.Text = settings.boolYes; }
                                            else if (item.Text == "0") { item.Text = settings.boolNo; }
                                        }
                                    }
                                }
                                catch (Exception cbe)
                                {
                                    // The AESV_ComboError app setting replaces the technical
                                    // message shown in lit. Without it the message goes to lit and
                                    // the stack trace to dmp. Either way Execute ends here.
                                    string comboError = ConfigurationSettings.AppSettings["AESV_ComboError"];
                                    if (!string.IsNullOrEmpty(comboError))
                                    {
                                        settings.part.lit += "<br>" + comboError;
                                    }
                                    else
                                    {
                                        settings.part.lit += "<br>Combo Data Bind Error: " + cbe.Message;
                                        settings.part.dmp += "<br>Combo Data Bind Error: " + cbe.StackTrace;
                                    }
                                    return; 
                                }
                            }
                        }
                    }

                    // build filter strings
                    for (int ifn = 0; ifn < settings.part.sFilter.Length; ifn++)
                    {
                        // Second pass: one condition per filter position. "@" and "&" read the
                        // combo selection, "!" reads the textbox with an exact quoted match, "*"
                        // adds nothing, and no prefix reads the textbox with LIKE or an exact
                        // match chosen by the column's type. Conditions are joined in position
                        // order.
                        try
                        {
                            string colName = settings.part.sFilter[ifn];
                            if (settings.part.trace) { settings.part.dmp += "<li>processing Filter: " + colName; }
                            string tbValue = "";
                            // {f} is the placeholder for the entered value; the default is a
                            // contains match.
                            string oper = " LIKE '%{f}%'";
                            bool isTextCol = false;

                            // special: "@" combo, "!" textbox, "&" combo no filter
                            if (colName.StartsWith("@") || colName.StartsWith("&"))
                            {
                                colName = colName.Substring(1);
                                // Choosing the "no selection" entry clears the value, so this
                                // position adds no condition.
                                tbValue = settings.part.combo[ifn].SelectedValue;
                                if (tbValue == emptyCombo)
                                {
                                    tbValue = "";
                                }
                                // Combos use an exact quoted match except for AssignedTo and when
                                // any combo saw multi-choice values. Those keep LIKE so one chosen
                                // value can match inside a multi-value string.
                                if (colName != "AssignedTo" && !isMultiChoiceCombo)
                                {
                                    oper = "'{f}'";
                                }
                                isTextCol = true;

                                // The ListId combo's selected text, the list title written during
                                // binding, is kept in selectedLibrary.
                                if (colName == "ListId")
                                {
                                    settings.part.selectedLibrary = settings.part.combo[ifn].SelectedItem.Text;
                                }

                            }
                            else if (colName.StartsWith("!"))
                            {
                                colName = colName.Substring(1);
                                tbValue = settings.part.tbox[ifn].Text;
                                oper = "'{f}'";
                            }
                            else if (colName.StartsWith("*"))
                            {
                                // empty filter
                                tbValue = "";
                            }
                            else
                            {
                                tbValue = settings.part.tbox[ifn].Text;
                                // Plain textbox filters on decimal or DateTime columns switch from
                                // LIKE to an exact quoted value.
                                if (myData.Columns[colName].DataType == typeof(decimal))
                                {
                                    oper = "'{f}'";
                                }
                                else if (myData.Columns[colName].DataType == typeof(System.DateTime))
                                {
                                    oper = "'{f}'";
                                }
                            }

                            // apply smaller/greater than
                            if (settings.part.sCompar[ifn].StartsWith("<") || settings.part.sCompar[ifn].StartsWith(">"))
                            {
                                // A comparison starting with "<" or ">" turns a LIKE condition
                                // into a quoted comparison. For DueDate, StartDate, Created and
                                // Modified with a value, the condition moves to the shadow column
                                // and the value is reformatted with the invariant short date
                                // pattern between # marks. Example: Created with ">=" gives
                                // "Created2>=#MM/dd/yyyy#" filled with the entered date's digits.
                                if (oper.StartsWith(" LIKE"))
                                {
                                    oper = "'{f}'";
                                    if (colName == "DueDate" || colName == "StartDate" || colName == "Created" || colName == "Modified")
                                    {
                                        if (!string.IsNullOrEmpty(tbValue))
                                        {
                                            colName = colName + "2";
                                            DateTime theDate = DateTime.Parse(tbValue);
                                            tbValue = theDate.ToString("d", System.Globalization.CultureInfo.InvariantCulture);
                                            oper = "#{f}#";
                                        }
                                    }
                                }
                            }

                            if (settings.part.trace) { settings.part.dmp += "<br>Filter value=" + tbValue + "|fopera=" + oper + "|sCompar[" + ifn + "]:" + settings.part.sCompar[ifn]; }
                            if (!string.IsNullOrEmpty(tbValue))
                            {
                                // Combo conditions on non-string columns drop the quotes, e.g. a
                                // numeric column with "=" and value 3 gives "Column=3". Date
                                // literals between # marks are left as they are.
                                if (isTextCol && myData.Columns[colName].DataType != typeof(string) && oper != "#{f}#")
                                {
                                    oper = "{f}";
                                }
                                // Column names containing spaces are wrapped in brackets for the
                                // expression parser.
                                if (colName.Contains(" "))
                                {
                                    colName = "[" + colName + "]";
                                }

                                // For contains matches the comparison text is dropped so the
                                // result reads "Title LIKE '%x%'". The array entry sCompar[ifn]
                                // itself is cleared.
                                if (oper == " LIKE '%{f}%'")
                                {
                                    settings.part.sCompar[ifn] = "";
                                }
                                colName = colName + settings.part.sCompar[ifn] + oper;
                                if (settings.part.trace) { settings.part.dmp += "<li>Filter added=" + colName; }
                                // Each condition after the first is preceded by the sOperat entry
                                // of its own position; the first position's entry is not used.
                                if (myFilter != "")
                                {
                                    myFilter += " " + settings.part.sOperat[ifn] + " ";
                                }

                                // Single quotes are doubled only for quoted forms, so "it's" is
                                // written as 'it''s'.
                                if (oper == " LIKE '%{f}%'" || oper == "'{f}'")
                                {
                                    tbValue = tbValue.Replace("'", "''");
                                }
                                myFilter += colName.Replace("{f}", tbValue);
                            }
                        }
                        catch (Exception fe)
                        {
                            // An error at one position is written to lit together with the
                            // expression built so far, and the loop continues with the next
                            // position.
                            settings.part.lit += "<br>Search Filter Error <b>" + myFilter + "</b>: " + fe.Message;
                            if (settings.part.trace) { settings.part.dmp += "<li>" + fe.StackTrace; }
                        }
                    }

                    // prepare custom filter expression
                    try
                    {
                        if (settings.part.trace) { settings.part.dmp += "<li>Search Filter Expression: " + myFilter; } 
                    }
                    catch (Exception fe) { settings.part.lit += "<br>Filter Expression Error <b>" + myFilter + "</b>: " + fe.Message; }
                }

                // add property filtering:
                if (!string.IsNullOrEmpty(source.propertyFilter))
                {
                    // result starts as the configured property filter, a DataView expression that
                    // can contain {token} placeholders. The steps below first rewrite some column
                    // values in the view and then expand the tokens.
                    string result = source.propertyFilter;
                    if (settings.part.trace) { settings.part.dmp += "<li>PropertyFilter=" + result; }

                    // With checkOutUser, CheckoutUser values are rewritten in place to the text
                    // starting two characters after the first ";". Example: "5;#Name" becomes
                    // "Name", so a filter on the user's name can match.
                    if (source.checkOutUser)
                    {
                        if (settings.part.trace) { settings.part.dmp += "<li>CheckOutUser:"; }
                        try
                        {
                            foreach (DataRowView dataRowView in source.dataView)
                            {
                                if (!string.IsNullOrEmpty(dataRowView["CheckoutUser"].ToString()))
                                {
                                    string checkoutUser = dataRowView["CheckoutUser"].ToString();
                                    if (settings.part.trace) { settings.part.dmp += "<br>- " + checkoutUser; }
                                    int sepPos = checkoutUser.IndexOf(";");
                                    if (sepPos > 0)
                                    {
                                        dataRowView["CheckoutUser"] = checkoutUser.Substring(sepPos + 2);
                                    }
                                }
                            }
                        }
                        catch (Exception e1)
                        {
                            if (settings.part.trace) { settings.part.dmp += "User Info Error: " + e1.Message; }
                        }
                    }

                    // For enterprise keywords the filter is pointed at TaxKeywordTaxHTField. Each
                    // value of that column is split at ";", and the part before "|" of each entry
                    // is kept. Example: "Alpha|id1;Beta|id2" becomes "Alpha;Beta". Entries with no
                    // "|" after their first character are dropped.
                    if (source.taxonKeyword)
                    {
                      result = result.Replace("TaxKeyword", "TaxKeywordTaxHTField");
                      try
                      {
                       foreach (DataRowView dataRowView in source.dataView)
                       {
                        if (!string.IsNullOrEmpty(dataRowView["TaxKeywordTaxHTField"].ToString()))
                        {
                          string[] strarrayKeyw = dataRowView["TaxKeywordTaxHTField"].ToString().Split(';');
                          string words = "";
                          for (int inw = 0; inw < strarrayKeyw.Length; inw++)
                          {
                            int idf = strarrayKeyw[inw].IndexOf("|");
                            if (idf > 0)
                            {
                              if (words != "") { words += ";"; }
                              words += strarrayKeyw[inw].Substring(0, idf);
                            }
                          }
                          dataRowView["TaxKeywordTaxHTField"] = words;
                        }
                       }
                      }
                      catch (Exception e2)
                      {
                        if (settings.part.trace) { settings.part.dmp += "Enterprise Keyword Error: " + e2.Message; }
                      }
                    } // ..if (taxonKeyword)

                    // Names from source.dateColumns in the property filter are pointed at their
                    // DateTime shadows, e.g. DueDate becomes DueDate2, so comparisons with # date
                    // literals work on DateTime values.
                    for (int dc = 0; dc < source.dateColumns.Count; dc++)
                    {
                        string dateCol = source.dateColumns[dc].ToString();
                        if (settings.part.trace) { settings.part.dmp += "<br>DateColumn=" + dateCol; }
                        // replace date columns with Date columns
                        result = result.Replace(dateCol, dateCol + "2");
                        result = result.Replace("[" + dateCol + "]", dateCol + "2");
                        result = result.Replace("[@" + dateCol + "]", dateCol + "2");
                    }

                    // Any remaining "[@" becomes "[", so bracketed names refer to plain columns.
                    result = result.Replace("[@", "[");     // extra safe removal of columns formatting
                    // Tokens are expanded only when a "{" is present. {today} becomes "#M/D/YYYY#"
                    // built from unpadded numbers, and {now} adds " H:M:S". {filter} takes the
                    // connected field value with quotes doubled, and {datefilter} takes that value
                    // in invariant short date form when it parses as a date.
                    if (result.Contains("{"))
                    {
                    string today = DateTime.Today.Month + "/" + DateTime.Today.Day + "/" + DateTime.Today.Year;
                    string now = " " + DateTime.Now.Hour + ":" + DateTime.Now.Minute + ":" + DateTime.Now.Second; 
                    result = result.Replace("{today}", "#" + today +"#");
                    result = result.Replace("{now}", "#" + today + now + "#");
                    result = result.Replace("{filter}", settings.part.myConnField.Replace("'", "''"));

                    // date filter
                    DateTime myDate;
                    // When the connected value does not parse as a date, {datefilter} stays in the
                    // text.
                    if (result.Contains("{datefilter}") && DateTime.TryParse(settings.part.myConnField, out myDate))
                    {
                        result = result.Replace("{datefilter}", "#" + myDate.ToString("d", CultureInfo.InvariantCulture) + "#");
                    }
                 
                    try
                    {
                    // Only the first {today+N} is replaced. Example: "Due < {today+7}". dtpos is
                    // the index of "{today+", the digits start seven characters later, and dtend -
                    // dtpos - 7 is their length, so "7" is parsed as a short. The token becomes
                    // the #M/D/YYYY# literal of the date seven days ahead.
                    if (result.Contains("{today+")) 
                    { 
                        int dtpos = result.IndexOf("{today+");
                        int dtend = result.IndexOf("}",dtpos + 1);
                        if (dtend > 0)
                        {
                            string days = result.Substring(dtpos + 7, dtend - dtpos - 7);
                            if (settings.part.trace) { settings.part.dmp += "<li>nbrDays=" + days; }
                            short offset = Int16.Parse(days);
                            System.DateTime d = System.DateTime.Today.AddDays(offset);
                            today = d.Month + "/" + d.Day + "/" + d.Year;
                            result = result.Substring(0, dtpos) + "#" + today + "#" + result.Substring(dtend + 1);
                        }
                    }
                    // The same for the first {today-N}, subtracting N days. A non-numeric or
                    // out-of-range N makes Int16.Parse throw; the catch writes the filter and
                    // message to lit and keeps the text expanded so far.
                    if (result.Contains("{today-")) 
                    { 
                        int dtpos = result.IndexOf("{today-");
                        int dtend = result.IndexOf("}",dtpos + 1);
                        if (dtend > 0)
                        {
                            string days = result.Substring(dtpos + 7, dtend - dtpos - 7);
                            if (settings.part.trace) { settings.part.dmp += "<li>nbrDays=" + days; }
                            short offset = Int16.Parse(days);
                            System.DateTime d = System.DateTime.Today.AddDays(offset * -1);
                            today = d.Month + "/" + d.Day + "/" + d.Year;
                            result = result.Substring(0, dtpos) + "#" + today + "#" + result.Substring(dtend + 1);
                        }
                    }

                    }
                    catch (Exception edt) { settings.part.lit += "Property Filter {today} Error:" + result + "<br>" + edt.Message; }

                    // filling up current user
                    try
                    {
                        // {username} and {uid} take the current user's display name and login name
                        // with quotes doubled; without a user both tokens stay in the filter.
                        if (source.user != null)
                        {
                            result = result.Replace("{username}", source.user.Name.Replace("'", "''"));
                            result = result.Replace("{uid}", source.user.LoginName.Replace("'", "''"));
                        }
                    }
                    catch (Exception userinf) { if (settings.part.trace) { settings.part.dmp += "User Info Error: " + userinf.Message; } }

                    // {filter1}, {filter2} and so on come from the connected filter providers in
                    // order, counting only non-null providers. A provider's non-empty values are
                    // joined without a separator: values "A" and "B" give "AB".
                    if (result.Contains("{filter") && settings.part.filterProviders.Count > 0)
                    {
                        int ifp = 0;
                        foreach (IFilterValues filterProvider in settings.part.filterProviders)
                        {
                            if (filterProvider != null)
                            {
                                if (settings.part.trace) { settings.part.dmp += "<li>Found filter values provider " + ifp; }
                                string filterName = filterProvider.ParameterName;
                                if (settings.part.trace) { settings.part.dmp += ":" + filterName; }
                                ReadOnlyCollection<string> value = filterProvider.ParameterValues;
                                if (filterName != null && value != null)
                                {
                                    string val = "";
                                    for (int iv = 0; iv < value.Count; iv++)
                                    {
                                        string myCol = value[iv];
                                        if (myCol != null && myCol.Length > 0)
                                        {
                                            if (settings.part.trace) { settings.part.dmp += "<br>- " + myCol; }
                                            val += myCol;
                                        }
                                    }
                                    if (settings.part.trace) { settings.part.dmp += "="+val; }
                                    result = result.Replace("{filter" + (ifp + 1).ToString() + "}", val.Replace("'", "''"));
                                }

                                ifp++;
                            }
                        }
                    }
                    }

                    // Remaining tokens are matched against the request query string: each
                    // parameter replaces "{name}" with its value, quotes doubled. For RootFolder
                    // the first character of the value is dropped.
                    if (result.Contains("{"))
                    {
                    foreach (string qs in HttpContext.Current.Request.QueryString)
                    {
                    string val = HttpContext.Current.Request.QueryString[qs].ToString();
                    if (qs == "RootFolder") { val = val.Substring(1); }
                    val = val.Replace("'", "''");
                    result = result.Replace("{" + qs + "}", val);
                    }
                    }

                    if (settings.part.trace) { settings.part.dmp += "<br>Property Filter=" + result; }
                    // Both parts are wrapped in parentheses before being joined, so an OR inside
                    // either part stays inside it. Example: "A OR B" and "C" give "(A OR B) AND
                    // (C)".
                    if (!string.IsNullOrEmpty(myFilter))
                    {
                        myFilter = "(" + myFilter + ") AND (" + result + ")";
                    }
                    else
                    {
                        myFilter = result;
                    }
                } // if (!string.IsNullOrEmpty(propertyFilter))

                if (!string.IsNullOrEmpty(myFilter))
                {
                    step = 36;
                    // Assigning RowFilter parses the expression. A syntax error throws with step
                    // 36, and the catch shows the HTML-encoded message in lit and ends Execute.
                    source.dataView.RowFilter = myFilter;
                }

                if (settings.part.aeTrace < 105) { return; }

                // KPI mode only needs the number of matching rows, so it stores the filtered count
                // and skips rendering.
                if (settings.part.showKPI)
                {
                    settings.part.count = source.dataView.Count;
                    return;
                }
            }
            catch (Exception exc)
            {
                // Errors at steps other than 2 and 36 are only written to dmp. Rendering then
                // continues with whatever source.dataView holds at that point.
                settings.part.dmp += "<br>Cache or Filter error:" + exc.Message + ";" + step;
                settings.part.dmp += "<br>" + exc.StackTrace;
                if (step == 2)
                {
                    settings.part.lit += "<br>GetSiteData Query Error:" + exc.Message;
                    return;
                }
                if (step == 36) { settings.part.lit += "<br>Filter Expression Error: " + SPHttpUtility.HtmlEncode(exc.Message); return; }
            }

            string curSite = "";
            string curLibrary = "";
            string customCol = "";
            int groupByCounter = 0;
            // customCSS is the attribute text for group header rows. Its "X" placeholders are
            // replaced by the group number, which pairs each header's AEDRtoggle call and collapse
            // icon id with the rows of class AEDRgroupN. Example: the second group gets AEDRgroup2
            // and AEDRcollapseIcon2.
            string customCSS = "class=AEDRgroup";
            string customCSS2 = "";
            if (settings.part.collapseGroups)
            {
                customCSS += " onclick=\"AEDRtoggle(this, 'AEDRgroupX', 'AEDRcollapseIconX')\"";
                customCSS2 = "<div id='AEDRcollapseIconX' class=AEcollapseIcon></div>";
            }
            // Preview tiles keep 50 px of previewH for the caption. With a scale other than 1, the
            // iframe is laid out at previewW/scale by previewHeight/scale and shrunk back by a CSS
            // transform from its top-left corner. Example: previewW 300, previewH 250 and scale
            // 0.5 give previewHeight 200 and a 600 by 400 px frame drawn at 300 by 200.
            int previewHeight = settings.previewH - 50;
            string iframeStyle = "width:100%;height:" + previewHeight + "px";
            if (settings.scale != 1f)
            {
                iframeStyle = "width:" + (settings.previewW / settings.scale) + "px;height:" + (previewHeight / settings.scale) + "px;transform:scale(" + settings.scale + ");transform-origin:0 0";
            }

        // Render loop: rows are visited in the view's sorted, filtered order, and rows with an
        // empty ContentType are passed over.
        foreach (DataRowView dataRowView in source.dataView)
        {
            string ctype = dataRowView["ContentType"].ToString();
            if (!string.IsNullOrEmpty(ctype))
            {
                if (settings.part.trace) { settings.part.dmp += "<li>next item..."; }
                string listId = dataRowView["ListId"].ToString();
                if (settings.part.trace) { settings.part.dmp += "<br>ListId=" + listId; }
                if (settings.part.trace) { settings.part.dmp += "<br>ContentType=" + ctype; }

                // site assets list will throw an exception when trying to access it under SharePoint OOB permissions.
                // the following line will skip that section:
                if (ctype != "Site Assets")
                {
                    // With CatchAccessDeniedException off, access denials surface as exceptions
                    // that the handlers below catch, instead of being handled by the platform.
                    SPSecurity.CatchAccessDeniedException = false;      // throw exception on
                    try
                    {
                      // Each row's web is opened by its WebId and disposed after the row. An
                      // exception anywhere in the row lands in the catch at the end of the loop
                      // and skips only that row.
                      using (SPWeb tWeb = web.Site.OpenWeb(new Guid(dataRowView["WebId"].ToString())))
                      {      
                    SPList tList = null;

                    if (settings.part.aeTrace < 106) { return; }
                    SPSecurity.CatchAccessDeniedException = false;      // throw exception on
                    try
                    {
                        // A list the user cannot open throws UnauthorizedAccessException; the row
                        // is skipped with a note in dmp, and leaving the using block disposes the
                        // web.
                        tList = tWeb.Lists[new Guid(dataRowView["ListId"].ToString())];
                    }
                    catch (UnauthorizedAccessException e1)
                    {
                        settings.part.dmp += "<br>List Access Denied Error:" + e1.Message;
                        continue;
                    }

                    // we need to skip the Site Assets library
                    if (settings.skipSiteAssets)
                    {
                    // With skipSiteAssets, items from lists titled "Site Assets", "Websiteobjekte"
                    // or "Style Library" are skipped by their title.
                    tList = tWeb.Lists[new Guid(dataRowView["ListId"].ToString())];
                    string tlistName = tList.Title;
                        if (settings.part.trace) { settings.part.dmp += "<br>List Title=" + tlistName; }
                        // no search in Site Assets libraries (Sites / Websiteobjekte)
                        if (tlistName == "Site Assets" || tlistName == "Websiteobjekte" || tlistName == "Style Library") { continue; }   
                    }

                    // Item URL (relative path)
                        string relURL = dataRowView["FileRef"].ToString();
                        // siteURL is the item's web URL. pageUrl is the web's server-relative URL,
                        // used for the include and exclude checks and for item form links.
                        string siteURL = tWeb.Url;
                        if (settings.part.trace) 
                        { 
                            settings.part.dmp += "<br>Web=" + tList.ParentWebUrl;
                            settings.part.dmp += "<br>List=" + tList.Title;
                            settings.part.dmp += "<br>File=" + relURL;
                            settings.part.dmp += "<br>ParentWeb=" + siteURL;
                        }
                        string pageUrl = tList.ParentWebUrl;

                    if (settings.part.trace && source.listType == ListTypes.Document)
                    {
                        if (source.checkOutUser) { settings.part.dmp += "<br>CheckedOut to:" + dataRowView["CheckoutUser"]; }
                        settings.part.dmp += "<br>Moderation Status=" + dataRowView["_ModerationStatus"];
                    }
         
                    // skipcitem marks items over the per-site or per-library limit, which are
                    // neither rendered nor counted. ok marks items rejected by the path,
                    // root-only, empty-title or access rules.
                    bool skipcitem = false;

                    // top X items per site
                    if (source.nbrItemsPerSite > 0)
                    {
                        // source.Sites gains one entry for every item that passes all checks, so
                        // counting matches gives the number already taken from this web. Example:
                        // with nbrItemsPerSite 2, the third item from the same web finds two
                        // matches and is skipped.
                        int sitecount = 0;
                        for (int s = 0; s < source.Sites.Count; s++)
                        {
                            if (tList.ParentWebUrl == (string)source.Sites[s]) 
                            { 
                            sitecount++; 
                            if (sitecount >= source.nbrItemsPerSite)
                            {
                                if (settings.part.trace) { settings.part.dmp += "<br>Site duplicate found"; }
                                skipcitem = true; break;
                            }  
                            }
                        }
                    }
                    // top X items per library
                    if (!skipcitem && source.nbrItemsPerLibrary > 0)
                    {
                        // The same limit per library, keyed by "ParentWebUrl/Title".
                        int sitecount = 0;
                        for (int s = 0; s < source.Libraries.Count; s++)
                        {
                            if (tList.ParentWebUrl + "/" + tList.Title == (string)source.Libraries[s]) 
                            { 
                            sitecount++; 
                            if (sitecount >= source.nbrItemsPerLibrary)
                            {
                            if (settings.part.trace) { settings.part.dmp += "<br>Site Library duplicate found"; }
                            skipcitem = true; break;
                            }  
                            }
                        }
                    }

                    // check must include site/lists:
                    bool ok = !source.hasIncludes;
                    // Without includes every item passes; with includes a matching rule is needed.
                    // Rules are lowercased and compared with "/" plus the rule text. "name*" is a
                    // prefix match, and a plain name needs an exact match, with "/" meaning the
                    // root web. "!name" rejects that exact web and otherwise lets the item pass.
                    // Rules are checked in order and the first break wins. Example: "sites/hr*"
                    // admits every web whose URL starts with "/sites/hr".
                    if (source.hasIncludes && !skipcitem)
                    {
                    string chSite = pageUrl;
                    for (int ii=0; ii < source.includes.Length; ii++)
                    {
                    if (settings.part.trace) { settings.part.dmp += "<br>checking Site:" + chSite + " - " + source.includes[ii]; }
                    if (source.includes[ii].EndsWith("*"))
                    {
                    string istr = "/" + source.includes[ii].Replace("*", "").ToLower();
                    if (chSite.ToLower().StartsWith(istr)) { ok = true; break; }
                    }
                    else if (source.includes[ii].StartsWith("!"))
                    {
                        string ntl = "/" + source.includes[ii].ToLower().Substring(1);
                        if (chSite.ToLower() == ntl) { if (settings.part.trace) { settings.part.dmp += " ..excluding Site"; } ok = false; break; }
                        ok = true;
                    }
                    else
                    {
                        string inc = source.includes[ii].ToLower();
                        if (inc == "/") { inc = ""; }
                        if (chSite.ToLower() == "/" + inc) { ok = true; break; }
                    }
                    if (settings.part.trace) { settings.part.dmp += " .." + ok; }
                    if (settings.part.aeTrace < 107) { return; }
                    }
                    }
                    
                    // check must exclude site/lists:
                    if (ok && source.hasExcludes && !skipcitem)
                    {
                        // Excludes are lowercase substring matches against "weburl/listtitle",
                        // with the root web giving an empty prefix. Example: rule "Archive"
                        // rejects a list titled Archive and also any web path containing
                        // "archive". pageUrl keeps the emptied root value for the item links built
                        // later.
                        if (pageUrl == "/") { pageUrl = ""; } 
                        string chpath = pageUrl + "/" + tList.Title;
                        chpath = chpath.ToLower();
                        for (int ii=0; ii < source.excludes.Length; ii++)
                        {
                        if (settings.part.trace) { settings.part.dmp += "<br>checking Library " + source.excludes[ii]; }
                        if (chpath.Contains(source.excludes[ii].ToLower()))
                        {
                        ok = false;
                        if (settings.part.trace) 
                        { 
                            settings.part.dmp += " ..skipping Library";
                        }
                        break; 
                        }
                        }
                    }
                    // root files only validation
                    if (settings.rootFilesOnly)
                    {
                        // With rootFilesOnly, items other than folders are rejected when their
                        // path contains "/Lists/".
                        if (ok && !skipcitem && ctype != settings.folderContentType)     // not a Folder
                        {
                            if (relURL.Contains("/Lists/"))
                            {
                                ok = false; 
                            }
                        }
                    }

                    // Skip empty Titles
                    if (settings.part._SuppressEmptyTitles && !skipcitem)
                    {
                        if (ok)
                        {
                            // With _SuppressEmptyTitles, items whose source.docTitle column is
                            // empty are rejected.
                            string docTitle = dataRowView[source.docTitle].ToString();
                            if (string.IsNullOrEmpty(docTitle))
                            {
                                ok = false;
                            }
                        }
                    }

                    if (!skipcitem)
                    {
                    
                    // if turned on, we check for item access
                    if (ok && settings.checkFileAccess)
                    {
                        if (settings.part.trace) { settings.part.dmp += "<br>Item Access=";}
                        // With checkFileAccess, each remaining item is loaded by ID and checked
                        // for ViewListItems for source.user. A false result rejects it, and an
                        // UnauthorizedAccessException skips the row. This costs one item load per
                        // row.
                        int itemID = int.Parse(dataRowView["ID"].ToString());
                    
                        // here, we do access the item and check for permissions:
                    
                        try
                        {
                            SPListItem item = tList.GetItemById(itemID);
                            bool resAccess = item.DoesUserHavePermissions(source.user, SPBasePermissions.ViewListItems);
                            if (settings.part.trace) { settings.part.dmp += itemID + ":" + resAccess; }
                            if (!resAccess)
                            {
                            ok = false;
                            }
                            
                        }
                        catch (UnauthorizedAccessException e2)
                        {
                            settings.part.dmp += "<br>File Access Error:" + e2.Message;
                            continue;
                        }
                    }
                    }

                    if (!skipcitem)
                    {
                    if (ok)
                    {

                    if (settings.part.trace) { settings.part.dmp += " ..adding "; }
                    if (settings.part.aeTrace < 108) { return; }

                    // we add this ListItem:
                    string newLit = "";

                    // custom groupby
                    string newGroup = "";
                    // Group headers: a changed group value emits a new header, closes the previous
                    // group's list with ulClose unless it is the first group, and bumps
                    // groupByCounter. Table layout writes a header row whose colspan is the
                    // literal text [colspan]; other layouts write a paragraph and open a new list
                    // with ulOpen. Only one grouping mode applies, in the order sites, libraries,
                    // custom.
                    if (settings.groupByCustom)
                    {
                        newGroup = dataRowView[settings.groupByCustomColumn].ToString();
                    }
                    if (source.groupBySites && tList.ParentWeb.Title != curSite)
                    {
                        groupByCounter++;
                        if (curSite != "")
                        {
                            newLit += source.ulClose;
                        }
                        curSite = tList.ParentWeb.Title;
                        if (settings.part.tableLayout)
                        {
                            newLit += "<tr " + customCSS.Replace("X", groupByCounter.ToString()) + "><td colspan=[colspan] style='padding-top:5px;padding-bottom:5px;border-bottom:1px solid #eee;font-weight:bold'>" + customCSS2.Replace("X", groupByCounter.ToString()) + curSite + "</td></tr>";
                        }
                        else
                        {
                            newLit += "<p class=AEDRgroup style='width:100%;margin-top:8px;border-bottom:1px solid #eee;font-weight:bold'>" + curSite + "</p>" + source.ulOpen;
                        }
                    }
                    else if (settings.groupByLibraries && tList.Title != curLibrary)
                    {
                        groupByCounter++;
                        // nbrLibraries counts library group headers.
                        settings.part.nbrLibraries++;
                        if (curLibrary != "")
                        {
                            newLit += source.ulClose;
                        }
                        curLibrary = tList.Title;
                        if (settings.part.tableLayout)
                        {
                            newLit += "<tr " + customCSS.Replace("X", groupByCounter.ToString()) + "><td colspan=[colspan] style='padding-top:5px;padding-bottom:5px;border-bottom:1px solid silver;font-weight:bold'>" + customCSS2.Replace("X", groupByCounter.ToString()) + curLibrary + "</td></tr>";
                        }
                        else
                        {
                            newLit += "<p class=AEDRgroup style='width:100%;margin-top:8px;border-bottom:1px solid silver;font-weight:bold'>" + curLibrary + "</p>" + source.ulOpen;
                        }
                    }
                    else if (settings.groupByCustom && newGroup != customCol)
                    {
                        groupByCounter++;
                        if (customCol != "")
                        {
                            newLit += source.ulClose;
                        }
                        customCol = newGroup;
                        // In the paragraph header the text drops an "ID;#" prefix, so "3;#Finance"
                        // shows "Finance"; the table header row prints customCol unchanged.
                        string groupStr = customCol;
                        if (groupStr.IndexOf(";#") > 0)
                        {
                           int po = groupStr.IndexOf(";#");
                           groupStr = groupStr.Substring(po + 2);
                        }
                        if (settings.part.tableLayout)
                        {
                            newLit += "<tr " + customCSS.Replace("X", groupByCounter.ToString()) + "><td colspan=[colspan] style='padding-top:5px;padding-bottom:5px;border-bottom:1px solid silver;font-weight:bold'>" + customCSS2.Replace("X", groupByCounter.ToString()) + customCol + "</td></tr>";
                        }
                        else
                        {
                            newLit += "<p class=AEDRgroup style='width:100%;margin-top:8px;border-bottom:1px solid silver;font-weight:bold'>" + groupStr + "</p>" + source.ulOpen;
                        }
                    }

                    // remember urls to obtain minimum list access:
                    source.Sites.Add(tList.ParentWebUrl);
                    // Sites and Libraries receive every item that passed the checks, including
                    // items that paging skips below, and they feed the per-site and per-library
                    // limits for later rows.
                    source.Libraries.Add(tList.ParentWebUrl + "/" + tList.Title);
                    // When an upload option is set, the last library reached in which the user may
                    // add items becomes the upload target.
                    if (!string.IsNullOrEmpty(settings.part.upload) && tList.DoesUserHavePermissions(SPBasePermissions.AddListItems))
                    { 
                    // now we track the last visited library and web, for a possibly last selected uploader:
                    settings.part.uploadInternalListName = tList.RootFolder.Name;
                    settings.part.uploadParentWebUrl = tList.ParentWebUrl;
                    settings.part.uploadListID = tList.ID.ToString();
                    }

                    // check if we work on pages (paging)
                    if (settings.part.paging)
                    {
                        if (settings.part.trace) { settings.part.dmp += "<br>paging check="+settings.part.count+"/"+settings.part.pageNbr+"/"+source.pCount; }
                        // Items before the requested page, and items after a full page, are
                        // counted but not rendered. Example: pageSize 10 and pageNbr 1. The first
                        // ten items arrive with count 0 to 9, below 10, and are skipped. The next
                        // ten render with pCount 0 to 9. After that pCount 10 reaches pageSize,
                        // and the rest are only counted until count hits _NbrItems. pageNbr 0 is
                        // therefore the first page.
                        if (settings.part.count < settings.part.pageNbr * settings.part.pageSize || source.pCount >= settings.part.pageSize)
                        {
                            if (source.pCount >= settings.part.pageSize) { settings.part.dmp += "..page size reached"; }
                            else { settings.part.dmp += "..skipping page "+settings.part.count;}
                        settings.part.count++;
                        if (settings.part.count >= settings.part._NbrItems) { break; }
                        continue;
                        }
                        else
                        {
                        if (settings.part.trace) { settings.part.dmp += "<br>"; }
                        }
                    }

                    // iname is the item ID text used in the form, comment and mail links.
                    string iname = dataRowView["ID"].ToString();
                    // FileRef may carry "ID;#path"; only the path is kept. Example:
                    // "12;#sites/a/Docs/f.docx" gives "sites/a/Docs/f.docx", and the part before
                    // its last slash, "sites/a/Docs", becomes folderPath.
                    int fi = relURL.IndexOf(";#");
                    if (fi > 0)
                    {
                        relURL = relURL.Substring(fi + 2);
                    }

                    // docs only: build path:
                    string folderPath = "";
                    int slashPos = relURL.LastIndexOf("/");
                    if (slashPos > 0)
                    {
                         folderPath = relURL.Substring(0, slashPos);
                    }

                    string docName = dataRowView[source.docTitle].ToString();
                            
                    // lists: title column:
                    if (source.titleColumn == TitleColumns.Title)
                    {
                        // With the title column: template "103" takes the URL field text, template
                        // "119" drops an ".aspx" ending, and an empty title falls back to the file
                        // name from the path. Example: with suppressFileExtension,
                        // "Docs/Report.final.docx" gives "Report.final", since only the last dot
                        // is cut.
                        if (source.listID == "103")
                        {
                            docName = dataRowView["URL"].ToString();
                        }
                        else if (!string.IsNullOrEmpty(docName))
                        {
                            if (source.listID == "119")
                            {
                                if (docName.EndsWith(".aspx")) { docName = docName.Replace(".aspx", ""); }
                            }
                        }
                        else if (slashPos > 0)
                        {
                            docName = relURL.Substring(slashPos + 1);
                            if (settings.suppressFileExtension)
                            {
                              int lastdot = docName.LastIndexOf(".");
                              if (lastdot > 0) { docName = docName.Substring(0, lastdot); }
                            }
                        }
                    }
                    else   
                    {
                        // docs or version history: filename column
                        if (slashPos > 0)
                        {
                            // Without the title column the name is the file name from the path,
                            // cut at the last dot when suppressFileExtension is set.
                            docName = relURL.Substring(slashPos + 1);
                            if (settings.suppressFileExtension)
                            {
                              int lastdot = docName.LastIndexOf(".");
                              if (lastdot > 0) { docName = docName.Substring(0, lastdot); }
                            }
                        } // .. if (slashPos > 0)

                        // we must read the actual folder...
                            if (settings.showFolderPath)
                            {
                                // showFolderPath loads the item to read its parent folder name.
                                // When that differs from the list's root folder name it is
                                // prefixed, e.g. "Sub/Report.docx"; only the immediate folder is
                                // shown.
                                int tLID = int.Parse(dataRowView["ID"].ToString());
                                SPListItem itemFolder = tList.GetItemById(tLID);
                                string folder = itemFolder.File.ParentFolder.Name;
                                if (settings.part.trace) { settings.part.dmp += "<br>Folder=" + folder + "|" + tList.RootFolder.Name + "|"; }
                                if (folder != tList.RootFolder.Name)
                                {
                                    docName = folder + "/" + docName;
                                }
                            }
                        
                    }

                    if (settings.part.trace) { settings.part.dmp += docName; }
                    // printData collects a plain-text record per item: the name here, then "~"
                    // plus the second extra column when one is set, then a closing "|".
                    settings.part.printData += docName;

                    if (settings.part.aeTrace < 109) { return; }

                    // The URL is made root-relative, and single quotes are written as %27 so they
                    // do not end the single-quoted attributes it is placed in.
                    string url = relURL.Replace("'", "%27");
                    url = "/" + url;
                    if (settings.part.trace) { settings.part.dmp += "<br>FileUrl=" + url; }
                    // For another site collection the link becomes absolute: the web's
                    // server-relative prefix is stripped and the web's full URL is put in front.
                    // Example: relURL "sites/a/Docs/f.docx" and ParentWebUrl "/sites/a" give
                    // "/sites/a/Docs/f.docx", then "/Docs/f.docx", then siteURL + "/Docs/f.docx".
                    if (siteColl != "current")
                    {
                        if (url.StartsWith(tList.ParentWebUrl))
                        {
                        url = url.Substring(tList.ParentWebUrl.Length);
                        if (settings.part.trace) { settings.part.dmp += "<br>fileUrl=" + url; }
                        }
                        if (!siteURL.EndsWith("/") && !url.StartsWith("/")) { url = siteURL + "/" + url; }
                        else { url = siteURL + url; }

                        string rootFolderUrl = tList.RootFolder.Url;
                        if (settings.part.trace) { settings.part.dmp += "<br>Root Folder=" + rootFolderUrl; }
                        if (settings.part.trace) { settings.part.dmp += "<br>Library=" + folderPath; }
                        // The library link is rebuilt from the root folder URL plus any subfolder
                        // after it. Example: folderPath "sites/a/Docs/Sub" with root folder "Docs"
                        // finds "Docs/" at index 8, so subPath is "/Sub" and the link is siteURL +
                        // "/Docs/Sub". Without a match rootPos is -1, subPath stays empty and the
                        // link points to the library root.
                        int rootPos = folderPath.LastIndexOf(rootFolderUrl + "/");
                        // item not at root level, path is adjusted
                        string subPath = "";
                        if (rootPos > 0)
                        {
                            subPath = folderPath.Substring(rootPos + rootFolderUrl.Length);
                        }
                        folderPath = siteURL + "/" + rootFolderUrl + subPath;
                    }
                    else 
                    { 
                    // In the current site collection the folder path only needs a leading slash.
                    folderPath = "/" + folderPath;
                    }

                    string lurl = relURL.ToLower();
                    // The Excel viewer applies only to .xlsx files and only when _UseExcelViewer
                    // is set.
                    bool useExcelViewer = (settings.part._UseExcelViewer && lurl.EndsWith(".xlsx"));

                    // customized onclick handlers for different url types: pictures, documents or generic url
                    bool isPicture = false;
                    // localname keeps the raw name for dialog titles, and docText is its
                    // HTML-encoded form for link text; docName is replaced below by the finished
                    // link markup.
                    string localname = docName;
                    string docText = SPHttpUtility.HtmlEncode(docName);

                    // Link choice, first match wins: template "103" link, picture dialog for .jpg,
                    // .gif or .png, "?web=1" link with officeWebApps, viewer links with
                    // _Office365Links or the Excel viewer, form server link for template "115"
                    // with openInfopathInBrowser, a same-window link for page and wiki lists, and
                    // a new-window link otherwise.
                    if (source.listID == "103")
                    {
                        // to support "Comma", the text has been separated using the Column's Header text / URL respectively:
                        int cpos = docName.IndexOf(",");
                        // Template "103" text has the form "url, description". The part before the
                        // comma becomes the href, and the text after the comma and the following
                        // space becomes the link text. Example: "x, Home" gives href "x" and text
                        // "Home". Without a comma the item path stays the href.
                        if (cpos > 0)
                        {
                            url = docName.Substring(0, cpos).Replace("'", "%27");
                            docName = docName.Substring(cpos + 2);
                        }
                        docName = "<a class=AEDRlink href='" + url + "' target=_blank " + settings.titleCSS + ">" + SPHttpUtility.HtmlEncode(docName) + "</a>";
                    }
                    
                    // picture preview logic 
                    else if (lurl.EndsWith(".jpg") || lurl.EndsWith(".gif") || lurl.EndsWith(".png"))
                    {
                        isPicture = true;
                        // The dialog title is escaped for a JavaScript string and then
                        // HTML-encoded, because it sits in a script literal inside an HTML
                        // attribute.
                        string pLink = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + url + "', title:'" + SPHttpUtility.HtmlEncode(SPHttpUtility.EcmaScriptStringLiteralEncode(localname)) + "'})}tdql1();\" href='#'>";
                        docName = "<a class=AEDRlink " + settings.titleCSS + pLink + docText + "</a>";
                    }
                    else if (settings.officeWebApps)
                    {
                        docName = "<a class=AEDRlink href='" + url + "?web=1' target=_blank " + settings.titleCSS + ">" + docText + "</a>";
                    }
                    // link with 'office web apps' or 'native viewer'?
                    else if (settings.part._Office365Links || useExcelViewer)
                    {
                        if (settings.officeWebApps)
                        { 
                          docName = "<a class=AEDRlink href='" + url + "?web=1' target=_blank " + settings.titleCSS + ">" + docText + "</a>";
                        }
                        else
                        {

                        // The viewer page is picked by extension, .docx, .xlsx or .pptx; other
                        // files get a plain new-window link.
                        string officeViewerPage = "";
                        if (lurl.EndsWith(".docx"))
                            { officeViewerPage = "WordViewer.aspx?id="; }
                        else if (lurl.EndsWith(".xlsx"))
                            { officeViewerPage = "xlviewer.aspx?id="; }
                        else if (lurl.EndsWith(".pptx"))
                            { officeViewerPage = "PowerPoint.aspx?PowerPointView=ReadingView&amp;PresentationId="; }

                        if (officeViewerPage != "")
                        {
                            string tSite = "";
                            // The item web's path is appended to the site collection URL only when
                            // siteUrl does not already end with it, so items of the root web do
                            // not repeat the path.
                            if (!siteUrl.ToLower().EndsWith(tList.ParentWebUrl.ToLower()))
                            {
                                tSite = tList.ParentWebUrl;
                            }

                            string subweb = siteUrl + tSite + "/_layouts/" + officeViewerPage;
                            if (settings.part.trace) { settings.part.dmp += "<br>Office365 Viewer URL=" + subweb; }
                            // The anchor keeps a plain href to the file and adds VerifyHref and
                            // DispEx handlers that carry the viewer URL plus the file path. The
                            // Excel viewer variant passes '0' where the other variant passes '1'
                            // in one argument of each call.
                            string excelExt = "onfocus='OnLink(this)' href='/" + relURL + "'";

                            if (useExcelViewer)
                            {
                                excelExt = excelExt + " onmousedown=\"return VerifyHref(this,event,'0','SharePoint.OpenDocuments','1" + subweb;
                                excelExt = excelExt + "/" + relURL + "')\"";
                                excelExt = excelExt + " onclick=\"return DispEx(this,event,'TRUE','FALSE','FALSE','SharePoint.OpenDocuments.3','0','SharePoint.OpenDocuments','','1";
                            }
                            else
                            {
                                excelExt = excelExt + " onmousedown=\"return VerifyHref(this,event,'1','SharePoint.OpenDocuments','1" + subweb;
                                excelExt = excelExt + "/" + relURL + "')\"";
                                excelExt = excelExt + " onclick=\"return DispEx(this,event,'TRUE','FALSE','FALSE','SharePoint.OpenDocuments.3','1','SharePoint.OpenDocuments','','1";
                            }
                            
                            excelExt = excelExt + subweb;
                            excelExt = excelExt + "/" + relURL + "','','10','0','0','0x7fffffffffffffff','','')\"";

                            docName = "<a class=AEDRlink " + excelExt + " " + settings.titleCSS + ">" + docText + "</a>";
                        } // ..if (officeViewerPage != "")
                        else
                        { 
                          docName = "<a class=AEDRlink href='" + url + "' target=_blank " + settings.titleCSS + ">" + docText + "</a>";
                        }
                        }
                        
                    } 
                    else if (source.listID == "115" && settings.openInfopathInBrowser)
                    {
                        docName = "<a class=AEDRlink href='" + tList.ParentWebUrl + "/_layouts/FormServer.aspx?XmlLocation=" + url + "&ClientInstalled=true&OpenIn=Browser' target=_blank" + settings.titleCSS + ">" + docText + "</a>";
                    }
                    else if (source.listType == ListTypes.Page || source.listType == ListTypes.Wiki)
                    {
                        docName = "<a class=AEDRlink href='" + url + "' " + settings.titleCSS + ">" + docText + "</a>";

                    }
                    else
                    {
                        docName = "<a class=AEDRlink href='" + url + "' target=_blank " + settings.titleCSS + ">" + docText + "</a>";
                    }

                   
                    // date reading for later
                    DateTime modDate = DateTime.Parse(dataRowView[source.dateField].ToString());

                    // check for new flags:
                    if (settings.part._NewFlag && modDate.AddDays(settings.newFlagDays) >= System.DateTime.Today)
                    {
                        // An item counts as new while modDate plus newFlagDays days is today or
                        // later, so newFlagDays 3 flags items changed from three days before today
                        // onward. modDate is parsed from source.dateField with the current
                        // culture. Versions above 15 use the sprite icon; others use new.gif under
                        // the webLCID folder.
                        if (settings.part.SPVersion > 15)
                        {
                            docName = docName + "<span class='ms-newdocument-iconouter'><img class='ms-newdocument-icon' src='/_layouts/15/images/spcommon.png?rev=40' alt='new' title='new'></span>";
                        }
                        else
                        {
                            docName = docName + "<img src='/_layouts/" + settings.webLCID + "/images/new.gif' alt='New' " +
                                      "title='New' class='ms-newgif' />";
                        }
                    }

                    // get description text from notes:
                    string descrText = "";
                    if (source.showDescription && dataRowView[source.descriptionField] != null)
                    {
                        // Plain descriptions are cut to 16 words. "<br />" becomes a space, tags
                        // are stripped, each pair of spaces is removed outright, and everything
                        // from "false," on is dropped. Example: a 20-word text becomes its first
                        // 16 words joined by single spaces plus "...". Decoding and then encoding
                        // leaves each entity encoded once.
                        int descChars = 16;
                        // get the description and strip the hidden iframe and html tags (from Microsoft Sharepoint HTML Editor)
                        descrText = dataRowView[source.descriptionField].ToString();

                        // save original for extra column support:
                        string descrTextExtra = "<textarea rows=4 cols=70>" + descrText + "</textarea>";
                        // Rich-text descriptions are kept as stored, markup included.
                        if (!source.descriptionRichText)
                        {
                        descrText = descrText.Replace("<br />", " ");
                        descrText = System.Text.RegularExpressions.Regex.Replace(descrText, "<[^>]*>", string.Empty);
                        descrText = descrText.Trim();
                        descrText = descrText.Replace("  ", "");
                        int p1 = descrText.IndexOf("false,");
                        if (p1 >= 0) { descrText = descrText.Substring(0, p1); }
                        string[] descrWords = descrText.Split(' ');
                        // cut off the text if it is too long
                        if (descrWords.Length > descChars)
                        {
                            descrText = "";
                            for (int iw = 0; iw < descChars; iw++)
                            {
                                descrText += descrWords[iw];
                                if (iw < descChars - 1) { descrText += " "; }
                            }
                            descrText += "...";
                        }
                        descrText = SPHttpUtility.HtmlEncode(SPHttpUtility.HtmlDecode(descrText));
                        }
                        // In trace mode the raw description is appended inside a textarea.
                        if (settings.part.trace) { descrText += descrTextExtra; }  

                    }

                    // get the user name to whom the document belongs
                    string user = "";    
                    int userID = 0;                  
                    string uname = "";

                    try
                    {
                        // User columns hold "ID;#Name". Example: "12;#Name" splits at ";" into
                        // "12" and "#Name", giving userID 12 and uname "Name". Without ";" the
                        // whole text is the name and userID stays 0. A parse error is noted in
                        // dmp.
                        user = dataRowView[settings.author].ToString();
                        if (settings.part.trace) { settings.part.dmp += "<br>User Column=" + user; }
                        if (user.Contains(";"))
                        {
                        string[] parts = user.Split(';');
                        userID = int.Parse(parts[0]);
                        uname = parts[1].Substring(1);
                        }
                        else
                        {
                        uname = user;
                        }
                    }
                    catch (Exception exc)
                    { 
                        settings.part.dmp += "<br>Author error/" + settings.author + ":" + exc.Message;
                    }

                    // Classic UI or ribbon rendering
                    if (!settings.part.groupBy && !settings.part.tableLayout && !settings.part.customLayout)
                    {
                    // Classic layout gives each item its own table: the first row holds the
                    // picture and body cells, and a second row added later holds the footer. Table
                    // layout uses one row per item, tagged with its group number.
                    newLit += "<table class=AEDRitem width=100% cellpadding=0 cellspacing=0 style='" + settings.part._ItemStyle + "'><tr>";
                    }
                    if (settings.part.tableLayout)
                    {
                    newLit += "<tr class='AEDRrow AEDRgroup" + groupByCounter + "'>";
                    }

                    string picURLTable = "";
                    string Mail = "";
                    string picTag = "";
                    // Author pictures and presence need the user's picture URL and e-mail. Both
                    // are cached together as "picture|email" under a key of user ID and siteColl
                    // for lDuration minutes. On a miss they are read with elevated privileges.
                    if (settings.part.showPictures == Pictures.Author || settings.part._ShowPresence)
                    {
                        try
                        {
                        string cacheKey = "AEDocsUser" + userID.ToString() + siteColl;
                        string uservar = "";
                        if (HttpContext.Current.Cache[cacheKey] == null || lDuration == 0)
                        {

                            string myUrl = SPContext.Current.Web.Url;
                            // For the current site collection the delegate opens a new SPSite from
                            // the current web's URL; otherwise it opens a web from source.mySite.
                            // Either way it reads the Picture and EMail fields of the user's entry
                            // in SiteUserInfoList by userID.
                            SPSecurity.RunWithElevatedPrivileges(delegate()
                            {
                               if (siteColl == "current")
                               {
                               using (SPSite elevatedSite = new SPSite(myUrl))
                               using (SPWeb  elevatedWeb  = elevatedSite.OpenWeb())
                               {
                               SPList users = elevatedWeb.SiteUserInfoList;
                               SPListItem resultItem = users.Items.GetItemById(userID);
                               picURLTable = (string)resultItem["Picture"];
                               Mail = (string)resultItem["EMail"];
                               }
                               }
                               else
                               {
                               using (SPWeb elevatedWeb = source.mySite.OpenWeb())
                               {
                               SPList users = elevatedWeb.SiteUserInfoList; 
                               SPListItem resultItem = users.Items.GetItemById(userID);
                               picURLTable = (string)resultItem["Picture"];
                               Mail = (string)resultItem["EMail"];
                               }
                               }
                            });

                            if (lDuration > 0)
                            {
                                HttpContext.Current.Cache.Insert(cacheKey, picURLTable + "|" + Mail, null,
                                System.DateTime.Now.AddMinutes(lDuration),
                                System.TimeSpan.Zero);
                                if (settings.part.trace) { settings.part.dmp += "<br>User Data added to cache:" + userID; }
                            }

                        }
                        else
                        {
                            // The cached text is split at its first "|": "pic|mail" gives picture
                            // "pic" and e-mail "mail".
                            uservar = (string)HttpContext.Current.Cache[cacheKey];
                            int sep = uservar.IndexOf("|");
                            if (sep >= 0)
                            {
                                picURLTable = uservar.Substring(0, sep);
                                Mail = uservar.Substring(sep + 1);
                            }
                            if (settings.part.trace) { settings.part.dmp += "<br>fetched User Data from cache for user " + cacheKey + "=" + uservar; }
                        }
                        } 
                        catch (Exception exc) { settings.part.lit += "<td><b>Error accessing User Information List:" + exc.Message + "</b></td>"; }
                    }

                    // FileIcon or thumbnail?
                    if (!string.IsNullOrEmpty(source.picColumn) && !settings.part.customLayout)
                    {
                    // When picColumn is set and the layout is not custom, that column supplies the
                    // picture; otherwise the showPictures modes below apply. An empty value falls
                    // back to source.defaultThumb. A value starting with "<img" yields its src
                    // text: the five characters of src=" are skipped and the text up to the next
                    // double quote is kept. Other values keep the text before the first comma, and
                    // an "ID;#path" value becomes "/path".
                    string usePic = dataRowView[source.picColumn].ToString();
                    if (string.IsNullOrEmpty(usePic))
                    {
                        usePic = source.defaultThumb;
                    }
                    else
                    {
                        // attachment or imagefield with img tags? Get image url out of it:
                        if (usePic.StartsWith("<img"))
                        {
                            int istart = usePic.IndexOf("src=");
                            if (istart > 0)
                            {
                                usePic = usePic.Substring(istart + 5);
                                istart = usePic.IndexOf("\"");
                                if (istart > 0)
                                {
                                    usePic = usePic.Remove(istart);
                                }
                            }
                        }
                        // documentlibrary 'image' field? trim url
                        else
                        {
                            int p = usePic.IndexOf(",");
                            if (p >= 0)
                            {
                                usePic = usePic.Substring(0, p);
                            }
                            p = usePic.IndexOf(";#");
                            if (p > 0)
                            {
                                usePic = "/" + usePic.Substring(p + 2);
                            }
                        }               
                    }
                    if (!string.IsNullOrEmpty(usePic) && !settings.part.customLayout)
                    {
                    // Classic layout opens a picture cell spanning both rows. In group mode picTag
                    // is not written here; the footer picks it up instead.
                    if (!settings.part.groupBy && !settings.part.tableLayout)
                    {        
                    newLit += "<td class=AEDRpicture rowspan=2 width=1% valign=top style='" + source.topline + ";padding-right:10px'>";
                    } 
                    picTag = "<img class=AEDRimage style='border:1px solid silver;margin-top:3px;padding:2px;" + settings.pictureStyle + "' width=" + source.thumbSize + " src='" + usePic + "'>";
                    if (!settings.part.groupBy)
                    {
                    newLit += source.td + picTag + "</td>";
                    }
                    }

                    } // Thumbnail or FileIcon
                    else // AuthorPicture 
                    {

                    if (settings.part.showPictures == Pictures.Author)
                    {                   
                        try
                        {
                            if (!string.IsNullOrEmpty(picURLTable))
                            {
                                // Author pictures keep the text before the first comma. With
                                // thumbSize "t" the URL is turned into a thumbnail path: "/_w" is
                                // removed from the folder, "/_t" is inserted, and the extension
                                // dot becomes "_" with ".jpg" added. Example: "/u/_w/pic.jpg"
                                // gives "/u/_t/pic_jpg.jpg".
                                int p = picURLTable.IndexOf(",");
                                if (p > 0)
                                {
                                    picURLTable = picURLTable.Substring(0, p);
                                }

                                // here we correct the thumbnail selection to (_t)
                                if (source.thumbSize == "t")
                                {
                                    string prevName = picURLTable;
                                    string pathName = "";
                                    int sp = picURLTable.LastIndexOf("/");
                                    if (sp > 0)
                                    {
                                        pathName = picURLTable.Substring(0, sp);
                                        prevName = picURLTable.Substring(sp);
                                    }
                                    pathName = pathName.Replace("/_w", "");
                                    int il = prevName.LastIndexOf(".");
                                    if (il > 0)
                                    {
                                        prevName = prevName.Remove(il,1);
                                        prevName = prevName.Insert(il, "_");
                                    }
                                    picURLTable = pathName + "/_t" + prevName + ".jpg";
                                    picURLTable = picURLTable.Replace("_jpg_jpg", "_jpg");
                                }
                            }
                            else
                            {
                            // With no picture, the default thumbnail is used if set, otherwise the
                            // embedded avatar.gif web resource.
                            if (!string.IsNullOrEmpty(source.defaultThumb))
                            {
                            picURLTable = source.defaultThumb;
                            }
                            else
                            {
                            picURLTable = settings.part.Page.ClientScript.GetWebResourceUrl(settings.part.GetType(), "SeltaNia.avatar.gif"); 
                            }
                            }
                            if (!settings.part.customLayout)
                            {
                            if (!settings.part.groupBy && !settings.part.tableLayout)
                            {
                            newLit += "<td class=AEDRpicture rowspan=2 width=1% valign=top style='" + source.topline + ";padding-right:10px'>"; 
                            }
                            string widthText = "";
                            // With thumbSize "t" the image gets no width attribute; otherwise
                            // thumbSize is the width.
                            if (source.thumbSize != "t") { widthText = "width=" + source.thumbSize; }
                            picTag = "<img class=AEDRimage style='margin-top:3px' " + widthText + " src='" + picURLTable + "'>";
                            if (!settings.part.groupBy)
                            {
                            newLit += source.td + picTag + "</td>";
                            }
                            }
                        }             
                        catch (Exception v)
                        { settings.part.lit += "<td><b>Error retrieving Picture URL:" + v.Message + "</b></td>"; }
                    }
                    else if (settings.part.showPictures == Pictures.SiteIcon)
                    {
                        // SiteIcon uses the item web's logo, and nothing is added when the web has
                        // none.
                        picURLTable = tWeb.SiteLogoUrl;
                        if (!string.IsNullOrEmpty(picURLTable))
                        {
                            if (!settings.part.groupBy && !settings.part.tableLayout)
                            {
                            newLit += "<td class=AEDRpicture rowspan=2 width=1% valign=top style='width:" + source.thumbSize + "px'>";
                            }
                            picTag = "<img class=AEDRimage style='border:1px solid silver;margin-top:3px;padding:2px;" + settings.pictureStyle + "' width=" + source.thumbSize + " src='" + picURLTable + "'>";
                            if (!settings.part.groupBy)
                            {
                            newLit += source.td + picTag + "</td>";
                            }
                        }
                    }
                    else if (settings.part.showPictures == Pictures.Preview)
                    {
                        if (!string.IsNullOrEmpty(relURL))
                        {
                            if (!settings.part.groupBy && !settings.part.tableLayout)
                            {
                            newLit += "<td class=AEDRpicture rowspan=2 width=1% valign=top style='width:" + source.thumbSize + "px'>";
                            }

                            // we only allow picture formats...
                            if (settings.part.picExt.Contains(relURL.Substring(relURL.Length - 4).ToLower()))
                            {
                                // Preview shows an image only when the last four characters of the
                                // path, lowercased, pass the picExt check. Otherwise picTag stays
                                // empty and the classic layout gets an empty cell.
                                string previewLink = "<a onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + url + "', title:'" + SPHttpUtility.HtmlEncode(SPHttpUtility.EcmaScriptStringLiteralEncode(localname)) + "'})}tdql1();\" href='#' title='open picture..'>";
                                picTag = previewLink + "<img class=AEDRimage style='margin-top:3px;padding:2px;" + settings.pictureStyle + "' width=" + source.thumbSize + " src='" + url + "'></a>";
                            }
                            if (!settings.part.groupBy)
                            {
                            newLit += source.td + picTag + "</td>";
                            }
                        }
                    }
                    // file type icons 
                    else if (settings.part.showPictures == Pictures.FileIcon)
                    {
                        if (source.listID == "103")
                        {
                            // Template "103" items use Link.gif; other items get a 32-pixel icon
                            // from SPUtility.MapToIcon. Both are prefixed with source.imagePath.
                            // The extra style for links is appended to settings.pictureStyle
                            // itself, so it also applies to every item rendered afterwards.
                            picURLTable = source.imagePath + "Link.gif";
                            settings.pictureStyle += ";border:1px solid silver;margin:7px;padding:6px 2px 5px 2px";
                        }
                        else
                        {
                        picURLTable = source.imagePath + SPUtility.MapToIcon(SPContext.Current.Web, relURL, string.Empty, IconSize.Size32);
                        }
                        if (!string.IsNullOrEmpty(picURLTable))
                        {
                            if (!settings.part.groupBy && !settings.part.tableLayout)
                            {
                            newLit += "<td class=AEDRpicture rowspan=2 width=1% valign=top style='width:32px'>";
                            }
                            picTag = "<img style='margin-top:3px;padding:2px;" + settings.pictureStyle + "' src='" + picURLTable + "'>";
                            if (!settings.part.groupBy)
                            {
                            newLit += source.td + picTag + "</td>";
                            }
                        }
                    } // icon only                    
                    else if (settings.part.showPictures == Pictures.RoundFileIcon || (settings.part.isTile && settings.part.showFileIcon))
                    {
                        if (source.listID == "103")
                        {
                            picURLTable = source.imagePath + "Link.gif";
                        }
                        else
                        {
                        picURLTable = source.imagePath + SPUtility.MapToIcon(SPContext.Current.Web, relURL, string.Empty, IconSize.Size16);
                        }
                        
                        // fiddle with colors then:
                        if (!string.IsNullOrEmpty(picURLTable))
                        {
                            // Round icons draw a 16-pixel icon on a coloured circle. The colour is
                            // orange for pictures, then set by .docx, .xlsx, .pptx, .pdf or .aspx,
                            // and silver otherwise.
                            string clr = "silver";
                            if (isPicture) { clr = "orange"; }
                            else if (lurl.EndsWith(".docx")) { clr = "#47B"; }
                            else if (lurl.EndsWith(".xlsx")) { clr = "#385"; }
                            else if (lurl.EndsWith(".pptx")) { clr = "#D53"; }
                            else if (lurl.EndsWith(".pdf")) { clr = "#F31111"; }
                            else if (lurl.EndsWith(".aspx")) { clr = "#81B5D9"; }
                            if (!settings.part.groupBy && !settings.part.tableLayout)
                            {
                            newLit += "<td class=AEDRpicture rowspan=2 width=1% valign=top style='width:32px'>";
                            }
                            picTag = "<div style='width:32px;height:32px;border-radius:50%;margin-top:6px;margin-right:6px;background:" + clr + "'><img style='margin-left:6px;margin-top:6px;padding:2px;" + settings.pictureStyle + "' src='" + picURLTable + "'></div>";
                            if (!settings.part.groupBy)
                            {
                            newLit += source.td + picTag + "</td>";
                            }
                        }
                    } // rounded icon only
                    } // author picture

                    // second element in footer
                    string footer = "";
                    // footer collects the item's second line as parts joined with " | "; in group
                    // mode it starts with the picture.
                    if (settings.part.groupBy && picTag != "")
                    {
                        footer = footer + picTag + "&nbsp;";
                    }

                    // one or the other for icon
                    string fileImg = "";
                    // fileType is the text after the last dot of the lowercased path; a path
                    // without a dot yields the whole path.
                    string fileType = lurl.Substring(lurl.LastIndexOf(".") + 1);

                    // Fabric icons (FileIcon only):
                    if (settings.part.showFileIcon)
                    {
                        if (settings.fabricIcons)
                        {
                          // Fabric icons map picture extensions to "photo", "mp4" to "video" and
                          // anything not in offExt to "genericfile", then load that SVG from a
                          // fixed external icon path.
                          if (settings.part.picExt.Contains(fileType)) { fileType = "photo"; }
                          else if (fileType == "mp4") { fileType = "video"; }
                          else if (! settings.part.offExt.Contains(fileType)) { fileType = "genericfile"; }
                          fileImg = "<img style='width:24px;height:24px' src='https://spoprod-a.akamaihd.net/files/fabric/assets/item-types-fluent/24/" + fileType + ".svg?refresh1'>";
                        } // fabric fileicons

                        else   // classic fileicons:
                        {
                          // Classic icons: bigFileIcon uses the 32-pixel mapping, and in custom
                          // layout it swaps the text-file icon for the generic one. .mp4 on
                          // versions above 14 uses ICVIDSET.GIF, and everything else the 16-pixel
                          // mapping. Folders always show folder.gif.
                          if (settings.bigFileIcon)
                          {
                              fileImg = SPUtility.MapToIcon(SPContext.Current.Web, relURL, string.Empty, IconSize.Size32);
                              if (settings.part.customLayout)
                              {
                                  fileImg = fileImg.Replace("lg_ictxt.gif", "lg_icgen.gif");
                              }
                          }
                          else if (relURL.EndsWith(".mp4") && settings.part.SPVersion > 14)
                          {
                              fileImg = "ICVIDSET.GIF";
                          }
                          else
                          {
                              fileImg = SPUtility.MapToIcon(SPContext.Current.Web, relURL, string.Empty, IconSize.Size16);
                          }
                          // replace folder type icons:
                          if (ctype == settings.folderContentType)
                          {
                              fileImg = "folder.gif";
                          }

                          fileImg = "<img src='" + source.imagePath + fileImg + "'>&nbsp;";
                        } // classic fileicons

                        // Table layouts place the icon in its own cell later, and tiles that show
                        // file icons leave it out of the footer, so only the remaining layouts add
                        // it here.
                        if (!settings.part.tableLayout)
                        {
                        // no fileicon for tiles in second line, and none either for table layouts
                        if (!settings.part.isTile || !settings.part.showFileIcon)
                        {
                        footer = footer + fileImg;
                        }
                        }
                    } // ..File Icons

                    // author with presence
                    string presence = "";
                    if (source.showAuthor)
                    {
                        // Presence uses an IMNRC pawn image on older versions and spimn markup on
                        // version 15 and above. The ids include the running item count, so pawns
                        // for the same person stay distinct.
                        if (settings.part._ShowPresence)
                        {
                        presence = "<span><img border=0 height=\"12\" src=\"/_layouts/images/imnhdr.gif\" onload=\"IMNRC('" + Mail + "')\" ShowOfflinePawn=\"1\" alt=\"presence info\" id=\"AEDOCSR_pawn" + settings.part.count + "_" + Mail + "\" >&nbsp;</span>";

                        if (settings.part.SPVersion >= 15) 
                        {
                        presence = "<span class='ms-imnSpan'><a class='ms-imnlink ms-spimn-presenceLink' onclick='IMNImageOnClick(event);return false;' href='#'><span class='ms-spimn-presenceWrapper ms-imnImg ms-spimn-imgSize-10x10'><img name='imnmark' title='' class='ms-spimn-img ms-spimn-presence-offline-10x10x32' id='imn_" + settings.part.count + ",type=smtp' alt='Offline' src='/_layouts/15/images/spimn.png' sip='" + Mail + "' showofflinepawn='1'></span></a></span>";
                        }
                        footer = footer + presence;
                        }

                        footer = footer + uname;
                    }

                    string siteText = "";
                    // The site name links to the web's server-relative URL, or to its full URL for
                    // another site collection, when _SiteLibraryLinks is set.
                    if (settings.part.showSiteName)
                    {
                        if (footer != "")
                        {
                            footer = footer + " | ";
                        }

                        // Site Name
                        string siteLinkUrl = tList.ParentWebUrl;
                        if (siteColl != "current") { siteLinkUrl = siteURL; }

                        if (settings.part._SiteLibraryLinks)
                        {
                            siteText = "<a class=AEDRsublink href='" + siteLinkUrl + "' title='go to the Site..'" + settings.linkTarget + ">";
                        }
                        siteText = siteText + tList.ParentWeb.Title;
                        if (settings.part._SiteLibraryLinks)
                        {
                            siteText = siteText + "</a>";
                        }
                        footer = footer + siteText;
                    }

                    string listText = "";
                    if (settings.part.showListName)
                    {
                        if (footer != "")
                        {
                            footer = footer + " | ";
                        }
                        if (settings.part._SiteLibraryLinks)
                        {
                            // The library link uses folderPath as computed above, so for other
                            // site collections it points at the library or subfolder URL.
                            listText = "<a class=AEDRsublink href='" + folderPath + "' title='go to Document Library..'" + settings.linkTarget + ">";
                        }
                        listText = listText + tList.Title;
                        if (settings.part._SiteLibraryLinks)
                        {
                            listText = listText + "</a>";
                        }
                        footer = footer + listText;
                    }

                    string dateText = "";
                    if (settings.part.showDate)
                    {
                        if (footer != "")
                        {
                            footer = footer + " | ";
                        }
                        if (settings.part._ShowTimeDelta)
                        {
                            // _ShowTimeDelta shows a relative age from TimeDeltaAsString;
                            // otherwise the short date and time appear in the current culture.
                            dateText = SPUtility.TimeDeltaAsString(modDate, DateTime.Now);
                        }
                        else
                        {
                            dateText = modDate.ToShortDateString() + " " + modDate.ToShortTimeString();
                        }
                        footer = footer + dateText;
                    }

                    string sizeText = "";
                    // The size is shown only when FileSizeDisplay has text; Convert.ToInt32 limits
                    // it to the int range before SPUtility.FormatSize formats it.
                    if (settings.part.showFileSize && dataRowView["FileSizeDisplay"].ToString().Length > 0)
                    {
                        if (footer != "") { footer = footer + " | "; }
                        sizeText = SPUtility.FormatSize(System.Convert.ToInt32(dataRowView["FileSizeDisplay"]));
                        footer = footer + sizeText;
                    }

                    // additional (third) footer column
                    string extraText = "";
                    if (!string.IsNullOrEmpty(settings.part.extraColumn))
                    {
                    if (footer != "") { footer = footer + " | "; }
                    // The first extra column is HTML-encoded, then any "ID;#" prefix is removed.
                    // Format "integer" cuts at the first dot, so "12.50" becomes "12", and "yesno"
                    // maps "1" and "0" to the labels. Other formats are applied as a format string
                    // to the value parsed as an invariant decimal or else as a date, so "N2" turns
                    // "1234.5" into a grouped number with two decimals. The postfix follows any
                    // formatted value.
                    extraText = SPHttpUtility.HtmlEncode(dataRowView[settings.part.extraColumn].ToString());

                    if (settings.part.trace) { settings.part.dmp += "<br>" + settings.part.extraColumn + "=" + extraText; }
                    if (!string.IsNullOrEmpty(extraText))
                    {
                        // clean lookup columns
                        int inr = extraText.IndexOf(";#");
                        if (inr > 0)
                        {
                           extraText = extraText.Substring(inr + 2);
                        }

                        // formatting
                        if (!string.IsNullOrEmpty(settings.extraColumnFormat))
                        {
                            if (settings.extraColumnFormat == "integer")
                            {
                                int p5 = extraText.IndexOf(".");
                                if (p5 > 0) { extraText = extraText.Substring(0, p5); }
                            }
                            else if (settings.extraColumnFormat == "yesno")
                            {
                                if (extraText == "1") { extraText = settings.boolYes; }
                                else if (extraText == "0") { extraText = settings.boolNo; }
                            }
                            else
                            {
                                object value = extraText;
                                decimal number;
                                DateTime date;
                                if (decimal.TryParse(extraText, NumberStyles.Number, CultureInfo.InvariantCulture, out number)) { value = number; }
                                else if (DateTime.TryParse(extraText, out date)) { value = date; }
                                extraText = string.Format("{0:" + settings.extraColumnFormat + "}", value);
                            }
                            extraText = extraText + " " + settings.extraColumnPostfix;
                        }

                        footer = footer + extraText;
                    }
                    

                    } // may be null
                    

                    // footer column two - done for table layouts and grouping mode
                    string extraText2 = "";
                    if (!string.IsNullOrEmpty(settings.part.extraColumn2))
                    {
                    if (footer != "") { footer = footer + " | "; }
                    // The second extra column is encoded only when added to the footer. Format "d"
                    // parses it as a date and also overwrites modDate, which then feeds the
                    // rowDates key below. Other formats apply to the invariant decimal parse or to
                    // the raw text.
                    extraText2 = dataRowView[settings.part.extraColumn2].ToString();
                    if (!string.IsNullOrEmpty(extraText2))
                    {
                        // clean lookup columns
                        int inr = extraText2.IndexOf(";#");
                        if (inr>0) {extraText2=extraText2.Substring(inr+2);}

                        // formatting
                        if (!string.IsNullOrEmpty(settings.extraColumnFormat2))
                        {
                            
                            // if this is a date type
                            if (settings.extraColumnFormat2 == "d")
                            {
                                modDate = DateTime.Parse(extraText2);
                                extraText2 = string.Format("{0:" + settings.extraColumnFormat2 + "}", modDate);
                            }
                            else
                            {
                                object value = extraText2;
                                decimal number;
                                if (decimal.TryParse(extraText2, NumberStyles.Number, CultureInfo.InvariantCulture, out number)) { value = number; }
                                extraText2 = string.Format("{0:" + settings.extraColumnFormat2 + "}", value);
                            }
                        }    
                        footer = footer + SPHttpUtility.HtmlEncode(extraText2);

                    } // may be null

                        // printData receives the raw second extra value after "~", including when
                        // it is empty.
                        settings.part.printData = settings.part.printData + "~" + extraText2;
                    }

                    // add comments footer
                    if (settings.showComments)
                    {
                        if (footer != "") { footer = footer + " | "; }

                        // The comment count queries the AEComments list in the current site
                        // collection's root web. It matches entries whose ItemID equals the item
                        // ID and whose Title equals the library URL, siteURL plus "/" plus the
                        // root folder URL, and uses only the number of results.
                        string libraryUrl = siteURL + "/" + tList.RootFolder.Url;
                        SPList list = SPContext.Current.Site.RootWeb.Lists["AEComments"];
                        SPQuery query = new SPQuery();
                        string camlQuery = "<Where><And>"
                        + "<Eq><FieldRef Name='ItemID' /><Value Type='Number'>" + iname + "</Value></Eq>"
                        + "<Eq><FieldRef Name='Title' /><Value Type='Text'>" + libraryUrl + "</Value></Eq>"
                        + "</And></Where>"
                        + "<OrderBy><FieldRef Name='ID' Ascending='False' /></OrderBy>";
                        if (settings.part.trace) { settings.part.dmp += "<br>CAML=" + camlQuery.Replace("<", "&lt;").Replace(">", "&gt;"); }
                        query.Query = camlQuery;
                        int numComments = list.GetItems(query).Count;

                        // show comment edit button:
                        string adminURL = SPContext.Current.Web.Url;
                        adminURL += "/_layouts/AECommentsWebpart/AEComments.aspx";
                        // The comments dialog gets the library URL with "/" written as %2F and the
                        // item ID as query parameters.
                        string commentsLink = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'"
                        + adminURL + "?List=" + libraryUrl.Replace("/", "%2F") + "&itemID=" + iname + "', "
                        + "title:'Comments'})}tdql1();\" href='#'>";
                        footer = footer + "<span class=AEDRcomments style='white-space:nowrap'>"
                        + "<a " + commentsLink + "<img src='"+source.imagePath+"AECommentsWebpart/comment.gif'"
                        + " border=0 title='see comments..'></a>"
                        + "&nbsp;(" + numComments + ")" + "</span>";
                    }

                    // change name when description is available and showing description is turned on
                    if (!string.IsNullOrEmpty(descrText) && !settings.part.tableLayout)
                    {
                        // Outside table layout the description goes under the title in the same
                        // cell; table layout gives it its own column.
                        docName = docName + "<br/>" + descrText;
                    } 

                    // Body markup depends on the layout. Group mode adds a list item or cells, and
                    // table layout adds icon, name, description and edit cells. Custom layout
                    // fills a template, and the classic layout adds the body cell that closes the
                    // first row.
                    if (settings.part.groupBy)
                    {
                        if (settings.part.tableLayout)
                        {
                            if (settings.part.showFileIcon)
                            {
                                newLit += source.td + fileImg + "</td>";
                            }
                            newLit += source.td + docName + "</td>";
                        }
                        else
                        {
                            newLit += "<li class=AEDRgroupitem style='margin-bottom:8px'>" + docName;
                        }
                    }
                    else if (settings.part.tableLayout)
                    {
                            if (settings.part.showFileIcon)
                            {
                                newLit += source.td + fileImg + "</td>";
                            }

                                newLit += source.td + docName + "</td>";

                            if (source.showDescription)
                            {
                                newLit += source.td + descrText + "</td>";
                            }

                            // editProperties 1 links to the display form and any other positive
                            // value to the edit form; both open in a dialog with ID set to iname.
                            if (settings.editProperties > 0)
                            {
                            string itemLink = "";
                            string tLiteral = "view..";
                            if (settings.editProperties == 1)
                            {    
                              itemLink = pageUrl + "/" + tList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + iname;
                            }
                            else
                            {    
                              itemLink = pageUrl + "/" + tList.Forms[PAGETYPE.PAGE_EDITFORM].Url + "?ID=" + iname;
                              tLiteral = "edit..";
                            }
                              newLit = newLit + source.td + "<a title='" + tLiteral + "' onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + itemLink +
                            "', title:'Details'})}tdql1();\" href='#'><img border=0 src='/_layouts/images/editicon.gif'></a></td>";

                            }

                            if (string.IsNullOrEmpty(footer))
                            {
                                newLit = newLit + "</tr>";
                            }

                    }
                    else if (settings.part.customLayout)
                    {
                        // ItemTemplate values "Cards" and "Preview" select built-in templates, and
                        // any other text is used as the template itself. The tokens {title},
                        // {description}, {icon}, {author}, {pawn}, {site}, {list}, {date},
                        // {extra}, {extra2} and {filetypecolor} are replaced with the pieces built
                        // above.
                        string newItemLayout = settings.ItemTemplate;
                        if (newItemLayout == "Cards")
                        {
                            int iconMargin = 10;
                            if (settings.fabricIcons) { iconMargin = 5; }
                            // Cards are 150 by 80 px floating tiles. The background comes from
                            // {filetypecolor} and the icon sits top right, with a smaller offset
                            // for fabric icons. The description is optional, and site, list,
                            // author and date are pinned to the bottom.
                            newItemLayout = "<div class=AEDRcard style='position:relative;background:{filetypecolor};padding:8px;margin:5px;float:left;width:150px;height:80px;color:white;" + settings.part._ItemStyle + "'>";
                            newItemLayout = newItemLayout + "<div style='float:right;margin-right:-" + iconMargin + "px;margin-top:-5px'>{icon}</div>";
                            newItemLayout = newItemLayout + "<div style='font-size:13px;clear:both;line-height:15px'>{title}</div>";
                            if (settings.part._ShowDescription) 
                            {
                                    newItemLayout = newItemLayout + "<span style='font-size:12px'>{description}</span>"; 
                            }
                            newItemLayout = newItemLayout + "<div style='position:absolute;bottom:5px;font-size:12px'>";
                            if (settings.part.showSiteName) { newItemLayout = newItemLayout + "{site}<br/>"; }
                            if (settings.part.showListName) { newItemLayout = newItemLayout + "{list}<br/>"; }
                            if (source.showAuthor)
                            {
                                newItemLayout = newItemLayout + "<p style='margin:6px 0 0 0'>"; 
                                if (settings.part._ShowPresence)
                                {
                                    newItemLayout = newItemLayout + "{pawn}"; 
                                }
                                newItemLayout = newItemLayout + "{author}</p>";
                            }
                            newItemLayout = newItemLayout + "{date}</div></div>";
                        }
                        else if (newItemLayout == "Preview")
                        {
                            // Preview tiles show pictures as a cover background and PDFs in an
                            // iframe with viewer parameters. Text and Office files appear in
                            // scaled iframes, Office through the WopiFrame2 embed view, with sheet
                            // tabs, gridlines and headers hidden for .xlsx. Other types get a grey
                            // box.
                            newItemLayout = "<div class=AEDRpreview style='position:relative;background-color:#eee;padding:5px;margin:5px;float:left;width:" + settings.previewW +"px;height:" + settings.previewH + "px'>";
                            int pt = 10;
                            if (settings.part.picExt.Contains(fileType))
                            {
                                newItemLayout = newItemLayout + "<div style='width:100%;height:" + (settings.previewH-50) + "px;background-repeat:no-repeat;background-position:center;background-size:cover;background-image:url(\"" + url + "\")'></div>";
                            }
                            else if (fileType == "pdf")
                            {         
                            newItemLayout = newItemLayout + "<iframe src='" + url + "#scrollbar=1&navpanes=0&statusbar=0&toolbar=0&view=FitH' width='100%' height='" + previewHeight + "' frameborder='0'></iframe>";
                            }
                            else if (fileType == "txt")
                            {
                                newItemLayout = newItemLayout + "<iframe src='" + url + "' style='background-color:white;" + iframeStyle + "' frameborder='0'></iframe>";
                                // pt is the caption's top margin. A CSS transform does not shrink
                                // the iframe's layout box, so a negative margin pulls the caption
                                // up. Example: previewHeight 200 and scale 0.5 give (-400 + 200) +
                                // 9 = -191 px.
                                if (settings.scale != 1f) { pt = (int)(((-previewHeight / settings.scale) + previewHeight) + 9); }
                            }
                            else if (settings.part.offExt.Contains(fileType))
                            { 
                                string wopiFrame = siteURL + "/_layouts/15/WopiFrame2.aspx?sourcedoc="+url+"&action=embedview";
                                if (fileType == "xlsx") { wopiFrame += "&wdHideSheetTabs=true&ActiveCell=A1&wdHideGridlines=True&wdHideHeaders=True"; }
                                newItemLayout = newItemLayout + "<iframe src='" + wopiFrame + "' style='background-color:white;" + iframeStyle + "' frameborder='0'></iframe>";
                                if (settings.scale != 1f) { pt = (int)(((-previewHeight / settings.scale) + previewHeight) + 9); }
                            }
                            else
                            {
                                newItemLayout = newItemLayout + "<div style='width:100%;height:" + (settings.previewH-50) + "px;background-color:silver'></div>";
                            }
                            newItemLayout = newItemLayout + "<div style='width:100%;height:50px;margin-top:" + pt + "px;font-size:13px;line-height:13px;text-align:center'>{title}<p style='font-size:12px;margin:2px 2px 1px 2px'>{date}</p></div></div>";
                        }

                        newItemLayout = newItemLayout.Replace("{title}", docName);
                        newItemLayout = newItemLayout.Replace("{description}", descrText);
                        newItemLayout = newItemLayout.Replace("{icon}", fileImg);

                        newItemLayout = newItemLayout.Replace("{author}", uname);    
                        newItemLayout = newItemLayout.Replace("{pawn}", presence);    
                        newItemLayout = newItemLayout.Replace("{site}", siteText);    
                        newItemLayout = newItemLayout.Replace("{list}", listText);    
                        newItemLayout = newItemLayout.Replace("{date}", dateText);    

                        // extra column support
                        newItemLayout = newItemLayout.Replace("{extra}", extraText);    
                        newItemLayout = newItemLayout.Replace("{extra2}", SPHttpUtility.HtmlEncode(extraText2));    

                        // file type color support
                        if (newItemLayout.Contains("{filetypecolor}"))
                        {
                            // The colour is chosen by the stored path's extension, checked
                            // case-sensitively: .pdf, pictures, .docx, .xlsx, .pptx and .mp4 have
                            // their own colours, and grey covers the rest.
                            string fhex = "#aaa";
                            if (relURL.EndsWith(".pdf")) { fhex = "#d33"; }
                            else if (relURL.EndsWith(".jpg") || relURL.EndsWith(".png") || relURL.EndsWith(".gif")) { fhex = "#ff550d"; }
                            else if (relURL.EndsWith(".docx")) { fhex = "#19c"; }
                            else if (relURL.EndsWith(".xlsx")) { fhex = "#5a5"; }
                            else if (relURL.EndsWith(".pptx")) { fhex = "#d64"; }
                            else if (relURL.EndsWith(".mp4")) { fhex = "#6bb"; }
                            newItemLayout = newItemLayout.Replace("{filetypecolor}", fhex);
                        }

                        newLit += newItemLayout;
                    } // custom item layout 
                    else
                    {
                        // The classic body cell takes the remaining width and closes the item's
                        // first table row.
                        newLit = newLit + "<td class=AEDRbody valign=top width=99% style='padding:5px 5px 2px 5px;" + settings.bodyStyle + "'>" + docName + "</td></tr>";
                    }

                        // email document link
                        if (!string.IsNullOrEmpty(settings.mailDocument) && settings.part.SPVersion > 14)
                        {
                            // On versions above 14 the send link opens a dialog page. It passes
                            // the library URL, the item ID and the configured from, to, subject,
                            // body and text values as query parameters.
                            if (footer != "") { footer = footer + " | "; }
                            string libraryUrl = siteURL + "/" + tList.RootFolder.Url;
                            string email = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'/_layouts/15/SeltaNia/email.aspx?library=" 
                                            + libraryUrl.Replace("/","%2F") + "&id=" + iname + "&from=" + settings.mailFrom + "&to=" + settings.mailTo + "&subject=" + settings.mailSubj + "&body=" + settings.mailBody + "&text=" + settings.mailText;
                            email = email + "' , title:'Send document'})}tdql1();";
                            footer = footer + "<a class=AEDRemail href='#' onclick=\"" + email +"\">" + settings.mailDocument + "</a>";
                        }          

                        // add footer when it was prepared
                        if (footer != "")
                        {
                            // Footer placement depends on the layout: group mode puts it after a
                            // line break, and the classic layout adds a second table row. Table
                            // layout turns each " | " into a cell boundary, so a part that itself
                            // contains " | " is split as well. Custom layouts get no footer here,
                            // because their template carries the pieces.
                            if (settings.part.groupBy && !settings.part.tableLayout)
                            {
                                newLit = newLit + "<br/>" + footer;
                            }
                            else if (settings.part.tableLayout)
                            {
                            newLit = newLit + source.td + footer.Replace(" | ", "</td>" + source.td) + "</td>";
                            }
                            else if (!settings.part.customLayout)
                            {
                                if (settings.part.showPictures == Pictures.RoundFileIcon && settings.part.SPVersion > 14)
                                {
                                    // For round icons on versions above 14, the 12-pixel font is
                                    // prepended to the shared settings.footerStyle, so it also
                                    // affects every later item.
                                    settings.footerStyle = "font-size:12px;" + settings.footerStyle;
                                }
                                newLit = newLit + "<tr><td valign=bottom><div class=AEDRfooter style='padding-left:5px;padding-bottom:5px;" + settings.footerStyle + "'>" + footer + "</div></td></tr>";
                            }
                        }

                        // close table when we are not using common ul
                        if (settings.part.groupBy && !settings.part.tableLayout)
                        {
                            // Closing tag per layout: list item in group mode, row in table
                            // layout, the item's own table in the classic layout, and nothing for
                            // custom templates.
                            newLit = newLit + "</li>";
                        }
                        else if (settings.part.tableLayout)
                        {
                            newLit = newLit + "</tr>";
                        }
                        else if (!settings.part.customLayout)
                        {
                            newLit = newLit + "</table>";
                        }

                    // also the full path, divided by |, so we can build a search result
                    settings.part.printData = settings.part.printData + "|";

                    // With multiple site collections, markup goes to source.rows, and rowDates
                    // gets a sort key of modDate as "yy-MM-dd-HH-mm-ss" plus "|" and the item's
                    // position. The position is pCount when paging and the item count otherwise.
                    // Keys are written only for counts below 999.
                    if (source.multipleSiteCollections)
                    {
                        if (settings.part.trace) { settings.part.dmp += "<br>..adding " + settings.part.count; }
                        source.rows.Add(newLit);
                        // store the rows inside the current array (only if its key is in range!)
                        if (settings.part.count < 999)
                        {
                         int thisPage = settings.part.count;
                         if (settings.part.paging) { thisPage = source.pCount; }
                         source.rowDates[settings.part.count] = modDate.ToString("yy-MM-dd-HH-mm-ss") + "|" + thisPage;
                        }
                    }
                    else
                    {
                        settings.part.lit += newLit;
                    }

                    // don't show more items than "#number" value says:
                    settings.part.count++;
                    // count also includes items that paging skipped, so nbrDocItems limits skipped
                    // and rendered items together. This limit does not stop the loop for multiple
                    // site collections. pCount grows only for rendered items.
                    if (settings.part.count >= settings.nbrDocItems && !source.multipleSiteCollections) { break; }

                    // paging
                    source.pCount++;

                    } // ok for final filtering
                    } // skipcitem

                    }
                    }
                        catch (Exception e1)
                        {                           
                            // Any exception in the row, from opening its web onward, is written to
                            // dmp with its stack trace, and the loop moves on to the next row.
                            settings.part.dmp += "<br>Site Access Denied Error:" + e1.Message + "<br>" + e1.StackTrace;
                        }		
                    } // skip site assets
            } // only non-empty content type columns
        } // foreach
    } //using
    } // method
    } // nested class
    } // class
}
