using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace GridViewNext.Tests
{
    /// <summary>
    /// The example page as a browser sees it: one session cookie, postbacks with the page's own fields.
    /// </summary>
    public class Browser
    {
        /// <summary>
        /// The default HttpClient handler keeps cookies, so every request from one instance shares
        /// a single server session.
        /// </summary>
        private const string Url = "http://127.0.0.1:8080/Default.aspx";
        private readonly HttpClient client = new HttpClient();
        public string Page;

        public Browser()
        {
            // Loads the page once, so every Browser starts from a fresh session.
            this.Page = this.client.GetStringAsync(Url).Result;
        }

        /// <summary>Posts the form back, as __doPostBack(target, argument) does, with the typed values.</summary>
        public Browser Post(string target = "", string argument = "", params (string Name, string Value)[] typed)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            // Only `<input>` tags with double-quoted attributes are picked up. Submit buttons are
            // left out because a form sends only the button that was pressed, and an unchecked
            // checkbox is not sent at all.
            foreach (Match input in Regex.Matches(this.Page, "<input [^>]*>"))
            {
                string name = Attribute(input.Value, "name"), type = Attribute(input.Value, "type");
                if (name != null && type != "submit" && (type != "checkbox" || input.Value.Contains("checked")))
                {
                    form[name] = Attribute(input.Value, "value") ?? (type == "checkbox" ? "on" : "");
                }
            }
            // These are set after the page's own hidden fields, so they override them.
            form["__EVENTTARGET"] = target;
            form["__EVENTARGUMENT"] = argument;
            foreach ((string name, string value) in typed)
            {
                // A null value drops the field, e.g. ("Locked", null) sends the box unchecked.
                if (value == null) { form.Remove(name); } else { form[name] = value; }
            }
            HttpResponseMessage response = this.client.PostAsync(Url, new FormUrlEncodedContent(form)).Result;
            this.Page = response.Content.ReadAsStringAsync().Result;
            // The response page is the assertion message, so a server error shows up in the
            // failing test.
            Xunit.Assert.True(response.StatusCode == HttpStatusCode.OK, this.Page);
            return this;
        }

        /// <summary>Clicks the link with this text in a data row (0 is the first row under the header).</summary>
        public Browser Click(string grid, int row, string text, params (string Name, string Value)[] typed)
        {
            // The quotes in the href come HTML-encoded as &#39;. The text is inserted as a regex
            // fragment, and row counts data rows only.
            Match link = Regex.Match(this.DataRows(grid)[row], "__doPostBack\\(&#39;([^&]*)&#39;,&#39;([^&]*)&#39;\\)\"[^>]*>" + text + "</a>");
            Xunit.Assert.True(link.Success, text + " is not in row " + row);
            return this.Post(WebUtility.HtmlDecode(link.Groups[1].Value), WebUtility.HtmlDecode(link.Groups[2].Value), typed);
        }

        /// <summary>Clicks the grid's Insert button.</summary>
        public Browser Insert(params (string Name, string Value)[] typed)
        {
            // Takes the first submit button whose value is Insert, anywhere on the page.
            string name = Attribute(Regex.Match(this.Page, "<input type=\"submit\" [^>]*value=\"Insert\"[^>]*>").Value, "name");
            return this.Post("", "", typed.Append((name, "Insert")).ToArray());
        }

        /// <summary>Clicks a button outside the grids.</summary>
        public Browser Button(string name)
        {
            // The value is arbitrary; the server only looks for the button's name in the form.
            return this.Post("", "", (name, "x"));
        }

        /// <summary>The names of the text boxes of the row in edit mode.</summary>
        public string[] EditBoxes(string grid)
        {
            // Names come in page order, which Typed pairs with its values.
            return Regex.Matches(this.Page, "<input type=\"text\"[^>]*name=\"(" + grid + "\\$[^\"]*)\"").Select(m => m.Groups[1].Value).ToArray();
        }

        /// <summary>The first cells of each data row, "|" between them; a text box's value stands in [].</summary>
        public string[] Rows(string grid, int cells = 2)
        {
            return this.DataRows(grid).Select(row => string.Join("|", Regex.Matches(row, "<td[^>]*>(.*?)</td>", RegexOptions.Singleline).Take(cells).Select(td => Text(td.Groups[1].Value)))).ToArray();
        }

        public string Message
        {
            get { return WebUtility.HtmlDecode(Regex.Match(this.Page, "id=\"Message\">([^<]*)<").Groups[1].Value); }
        }

        private List<string> DataRows(string grid)
        {
            string table = Regex.Match(this.Page, "<table[^>]*id=\"" + grid + "\".*?</table>", RegexOptions.Singleline).Value;
            // Rows with `<th` are dropped, so index 0 is the first data row.
            return Regex.Matches(table, "<tr.*?</tr>", RegexOptions.Singleline).Select(m => m.Value).Where(tr => !tr.Contains("<th")).ToList();
        }

        private static string Text(string cell)
        {
            Match box = Regex.Match(cell, "<input type=\"text\"[^>]*>");
            if (box.Success)
            {
                return "[" + WebUtility.HtmlDecode(Attribute(box.Value, "value") ?? "") + "]";
            }
            return WebUtility.HtmlDecode(Regex.Replace(cell, "<[^>]*>", "")).Trim(); /* Trim drops the &nbsp; of an empty cell */
        }

        private static string Attribute(string tag, string name)
        {
            // The leading space keeps, e.g., "value" from matching the end of a longer attribute
            // name.
            Match m = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }
    }
}
