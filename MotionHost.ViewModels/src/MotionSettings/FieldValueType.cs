/*
 * Enumerates the value kinds a settings field can hold; Unspecified is zero.
 */
namespace MotionHost.ViewModels.MotionSettings;

public enum FieldValueType
{
    Unspecified = 0,
    Int,
    Float,
    Bool,
    String,
    Ip
}
