/*
 * Carries one displayable total per tax rate type, with its label and parent id.
 */
using VELVARIA.LANLAREL;
using System;
using JsonProperty = Newtonsoft.Json.JsonPropertyAttribute;

namespace VELVARIA.Core.Models
{
    public class RatesSumToDisplay
    {

        /// <summary>
        /// New rows start visible unless a caller hides them.
        /// </summary>
        public bool IsVisible { get; set; } = true;

        public string DisplayName { get; set; }

        public decimal Sum { get; set; }

        public RateType Type { get; set; }

        public long ParrentId { get; set; }
    }
}
