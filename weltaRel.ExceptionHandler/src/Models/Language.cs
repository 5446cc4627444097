/*
 * Language flags: English | Turkish gives 3, and zero is Undefined.
 */
using System;

namespace weltaRel.ExceptionHandler.Models
{
    [Flags] public enum Language
    {
        Undefined = 0,
        English = 1,
        Turkish = 2,
        Persian = 4
    }
}
