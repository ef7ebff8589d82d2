/*
 * License problem codes: None is the zero default, followed by four problem kinds.
 */
namespace VellaRel.Licensing;

public enum LicenseProblem
{
    None,
    Unreadable,
    NewerFormat,
    WrongProduct,
    BadSignature,
}
