/*
 * Flag set of counter periods; Day | Month combine to 3.
 */
using System;

namespace midaRex.Pos.Domain.CommonSettingsParameters
{
    [Flags]
    public enum CounterPeriodsMask
    {
        None = 0,
        Day = 1,
        Month = 2
    }
}
