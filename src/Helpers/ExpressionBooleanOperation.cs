/*
 * Enumerates three boolean operators: And, Or and Xor.
 */
namespace Elvavex.Helpers;

public enum ExpressionBooleanOperation
{
    And,
    Or,
    Xor
}
