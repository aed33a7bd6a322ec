/*
 * Builds, in code, a list cell that shows a parcel's status icons and code, binding to Scanned,
 * Added and Code on the cell's binding context. FindResource resolves the font and converter
 * resources by searching parentValues first, so parentValues must be set before LoadDataTemplate
 * runs.
 */
using Dorvetec.Driver.App.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Delivery
{
  public partial class StopView : ContentPage
  {
    private sealed partial class ParcelSummaryTemplate
    {
      /// <summary>
      /// Elements searched in order for resources, where the first element holding the key wins.
      /// </summary>
      internal object[] parentValues;

      internal object LoadDataTemplate()
      {
        Grid grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        // Both icon labels sit in column 0 with no row set, so they overlap when Scanned and Added
        // are both true.
        Label scannedIcon = new Label
        {
          TextColor = Color.Green,
          FontFamily = (OnPlatform<string>) FindResource("MaterialFontFamily"),
          Text = "\uF5E0",
          FontSize = 20
        };
        scannedIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("Scanned"));
        grid.Children.Add(scannedIcon);

        Label addedIcon = new Label
        {
          TextColor = Color.Orange,
          FontFamily = (OnPlatform<string>) FindResource("MaterialFontFamily"),
          Text = "\uF417",
          FontSize = 20
        };
        addedIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("Added"));
        grid.Children.Add(addedIcon);

        Label codeLabel = new Label();
        Grid.SetColumn(codeLabel, 1);
        // The text color comes from Scanned through the converter, with Color.Green passed as the
        // converter parameter.
        codeLabel.SetBinding(Label.TextColorProperty, new Binding("Scanned", converter: (IValueConverter) FindResource("BooleanToColorConverter"), converterParameter: Color.Green));
        codeLabel.SetBinding(Label.TextProperty, new Binding("Code"));
        grid.Children.Add(codeLabel);

        ViewCell cell = new ViewCell();
        cell.View = grid;
        return cell;
      }

      private object FindResource(string key)
      {
        foreach (object parent in parentValues)
        {
          if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out object value))
            return value;
        }
        // Falls back to the application-wide resources, whose indexer throws KeyNotFoundException
        // when the key is absent there too.
        return Application.Current.Resources[key];
      }
    }
  }
}
