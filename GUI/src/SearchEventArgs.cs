/*
 * Immutable carrier for a search request: the query text and whether results should be shown, both
 * set once in the constructor.
 */
using System;

namespace GUI
{
    /// <summary>
    /// Arguments of a search request made by name.
    /// </summary>
    public class SearchEventArgs : EventArgs
    {
        private string query;
        private bool showResults;

        public string Query
        {
            get { return query; }
        }

        public bool ShowResults
        {
            get { return showResults; }
        }

        public SearchEventArgs(string query, bool showResults)
        {
            this.query = query;
            this.showResults = showResults;
        }
    }
}
