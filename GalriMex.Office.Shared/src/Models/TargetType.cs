/*
 * Enumerates ten kinds of document target, such as shapes, placeholders, tables, charts and
 * images.
 */
namespace GalriMex.Office.Shared.Models
{
    public enum TargetType
    {
        ShapeText,
        Placeholder,
        Image,
        Table,
        Chart,
        Selection,
        TextPlaceholder,
        RichTextPlaceholder,
        ImageFile,
        NamedShape
    }
}
