/*
 * Classifies trade direction; Missing is zero, so it is the default.
 */
namespace Dalnono.Domain.Validation;

public enum DirectionClassification
{
    Missing,
    Unsupported,
    LongOnly,
    ShortOnly,
    LongShort
}
