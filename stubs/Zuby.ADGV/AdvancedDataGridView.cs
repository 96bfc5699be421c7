// Stand-in for Zuby.ADGV (not served by NuGet): a DataGridView whose CleanFilter() drops the
// filter and sort of the table it shows.
using System.Data;
using System.Windows.Forms;

namespace Zuby.ADGV
{
    public class AdvancedDataGridView : DataGridView
    {
        public void CleanFilter()
        {
            DataView view = DataSource as DataView ?? (DataSource as DataTable)?.DefaultView;
            if (view != null)
            {
                view.RowFilter = "";
                view.Sort = "";
            }
            else if (DataSource is BindingSource bs)
            {
                bs.RemoveFilter();
                bs.RemoveSort();
            }
        }
    }
}
