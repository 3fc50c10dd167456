using System.Windows.Controls;

namespace RyExportUserControlLibrary
{
    /// <summary>
    /// A page of a wizard. NextPage is the page the Next button moves to, or null on the last page.
    /// </summary>
    public interface IWizardPage
    {
        Page NextPage { get; }
    }
}
