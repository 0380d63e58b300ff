/*
 * Cell formats a spreadsheet writer can apply, with Text as the default value.
 */
namespace BraviVo.Core.Spreadsheet;

public enum XlsxStyle
{
    Text,
    Bold,
    Money,
    MoneyBold,
    Percent,
    Header,
    Wrap,
    Title,
    Date,
    Integer,
}
