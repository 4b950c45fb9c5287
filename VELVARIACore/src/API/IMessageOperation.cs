/*
 * Common shape of receipt message lines: a sequence number plus the line's kind.
 */
namespace VELVARIA.Core.API
{
    internal interface IMessageOperation
    {
        int Number { get; set; }

        OperationType OperationType { get; }
    }
}
