/*
 * Page that takes a database context but only loads its XAML components.
 */
using System.Windows;
using System.Windows.Controls;
using Pribeno.Data;
using Pribeno.Export;

namespace Pribeno.WPF.Views
{
    public partial class ResultsPage : Page
    {
        public ResultsPage(AppDbContext db)
        {
            InitializeComponent();
        }
    }
}
