/*
 * Orders OptionalVideo items by their Length string. A shorter string sorts first, and strings of
 * equal length are compared as strings, so a duration such as "9:05" comes before "10:00". For
 * descending order the sign of the result is flipped.
 */
using System.Collections;
using System.ComponentModel;


namespace GUI
{
    class ResultSort : IComparer
    {
        private ListSortDirection lsd;
        public ResultSort(ListSortDirection lsd)
        {
            this.lsd = lsd;
        }
        public int Compare(object x, object y)
        {
            // Both casts throw InvalidCastException if the list holds any other type.
            PlaylistScreen.OptionalVideo first = (PlaylistScreen.OptionalVideo)x;
            PlaylistScreen.OptionalVideo second = (PlaylistScreen.OptionalVideo)y;

            int comparison = 0;
            // Example: "9:05" has 4 characters and "10:00" has 5, giving -1. Ascending order
            // therefore puts 9:05 first, although a plain string compare would put "10:00" first.
            if(first.Length.Length != second.Length.Length)
            {
                comparison = first.Length.Length - second.Length.Length;
            }
            else
            {
                comparison = first.Length.CompareTo(second.Length);
            }

            
            if (this.lsd == ListSortDirection.Ascending)
            {
                return comparison;
            }
            else
            {
                return -comparison;
            }
        }
    }
}
