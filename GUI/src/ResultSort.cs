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
            PlaylistScreen.OptionalVideo a1 = (PlaylistScreen.OptionalVideo)x;
            PlaylistScreen.OptionalVideo a2 = (PlaylistScreen.OptionalVideo)y;

            int num = 0;
            if(a1.Length.Length != a2.Length.Length)
            {
                num = a1.Length.Length - a2.Length.Length;
            }
            else
            {
                num = a1.Length.CompareTo(a2.Length);
            }

            
            if (this.lsd == ListSortDirection.Ascending)
            {
                return num;
            }
            else
            {
                return -num;
            }
        }
    }
}
