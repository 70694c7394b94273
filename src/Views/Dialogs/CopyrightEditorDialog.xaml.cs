using System.Windows;

namespace MaterialManager.Views.Dialogs;

public partial class CopyrightEditorDialog : Window
{
    public string? AuthorValue    => AuthorBox.Text;
    public string? CopyrightValue => CopyrightBox.Text;
    /// <summary>
    /// An unchecked or indeterminate (null) check state both count as false.
    /// </summary>
    public bool    CreditRequiredValue => CreditRequiredBox.IsChecked == true;

    public CopyrightEditorDialog(int assetCount, string? initialAuthor = null, string? initialCopyright = null, bool initialCreditRequired = false)
    {
        InitializeComponent();

        DescriptionText.Text = assetCount == 1
            ? "素材の著作権情報を編集します。"
            : $"{assetCount} 件の素材に著作権情報を一括設定します。";

        AuthorBox.Text        = initialAuthor ?? string.Empty;
        CopyrightBox.Text     = initialCopyright ?? string.Empty;
        CreditRequiredBox.IsChecked = initialCreditRequired;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
