/*
 * Three-member Mode enumeration in MathParser: RAD, DEG, GRAD.
 */
namespace MathParser
{
    public enum Mode { RAD, DEG, GRAD };
}
