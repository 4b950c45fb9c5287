/*
 * Header fields shared by receipt messages: register and tax identifiers, packet identity and
 * version, and receipt type.
 */
using VELVARIA.Core.Models;
using System;

namespace VELVARIA.Core.API
{
    internal class Message
    {
        public string FiscalNumberRRO { get; set; }
        public string TaxNumber { get; set; }
        public decimal PacketIdentifier { get; set; }
        public decimal PacketVersion { get; set; }
        /// <summary>
        /// Set once to local time when the message object is created.
        /// </summary>
        public DateTime TimeStamp { get; } = DateTime.Now;
        public ReceiptType Type { get; set; }
    }
}
