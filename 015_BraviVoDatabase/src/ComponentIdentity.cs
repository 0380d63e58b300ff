/*
 * Holds the fixed product identifier string for the database component.
 */
namespace BraviVo.Database;

using BraviVo.Core;

// Bileşenin ürün kimliği.
public static class ComponentIdentity
{
    public const string Product = "pusula-veritabani";
}
