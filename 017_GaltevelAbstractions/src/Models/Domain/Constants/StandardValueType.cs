/*
 * Names value kinds. The members take 0 to 8 in declaration order, so reordering them changes
 * their numbers.
 */
namespace Galtevel.Abstractions.Models.Domain.Constants;

public enum StandardValueType
{
    String,
    ListString,
    Decimal,
    Link,
    Boolean,
    DateTime,
    Time,
    ListListString,
    ListTag
}
