/*
 * Base for APT tasks, adding the devid that their AtmMeasure calls receive.
 */
using Belrelin.MPTool;
using System;
using System.IO.Ports;

namespace RennoDor.Source.CliTask
{
    abstract class CliTask_APT : CliTask_Base
    {
        public UInt16 devid { get; set; }
    }
}
