using System;

namespace midaRex.Pos.Domain.CommonSettingsParameters
{
    [Flags]
    public enum CounterPeriodsMask
    {
        None = 0,
        Shift = 1,
        Day = 2,
        Month = 4
    }
}
