/*
 * Sequence kinds, of which APTP_AG, with value 0, is the single member.
 */
using RennoDor.Source.CliTask;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RennoDor
{
    public enum SequenceType
    {
        APTP_AG
    }
}
