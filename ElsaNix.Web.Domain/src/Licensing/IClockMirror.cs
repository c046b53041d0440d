/*
 * Contract to read and write a ClockMark. Read returns null when no mark is available.
 */
namespace ElsaNix.Web.Domain.Licensing;

public interface IClockMirror
{
    ClockMark? Read();
    void Write(ClockMark mark);
}
