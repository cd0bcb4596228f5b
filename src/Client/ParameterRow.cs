using System.Windows;
using System.Windows.Controls;

namespace CalroVan.Client
{
    /// <summary>
    /// One row of the status panel: either a bold section heading or a caption and its value in
    /// two columns.
    /// </summary>
    public class ParameterRow : Grid
    {
        /// <param name="caption">Heading text or parameter name</param>
        /// <param name="value">Parameter value, ignored for a section header</param>
        /// <param name="isSectionHeader">True to show the caption as a heading</param>
        /// <param name="isFirstSection">True for the first heading, which gets no top margin</param>
        public ParameterRow(string caption, string value, bool isSectionHeader, bool isFirstSection)
        {
            if (isSectionHeader)
            {
                Margin = new Thickness(0, isFirstSection ? 0 : 12, 0, 4);
                Children.Add(new TextBlock
                {
                    Text = caption,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }

            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            TextBlock captionBlock = new TextBlock { Text = caption, Margin = new Thickness(8, 1, 4, 1), TextWrapping = TextWrapping.Wrap };
            TextBlock valueBlock = new TextBlock { Text = value, Margin = new Thickness(4, 1, 0, 1), TextWrapping = TextWrapping.Wrap };
            SetColumn(captionBlock, 0);
            SetColumn(valueBlock, 1);
            Children.Add(captionBlock);
            Children.Add(valueBlock);
        }
    }
}
