/*
 * Holds one named setting with its description, nullable value slots of several types and
 * alteration details; unlike the other entities here, it has no IIdentifier key.
 */
using System;

namespace MftDbLib
  {
  public class SPI_Control
    {
      public string ItemName { get; set; }
      /// <summary>
      /// Each typed slot is nullable, so a setting can fill one slot and leave the others null.
      /// </summary>
      public decimal? CurrencyValue { get; set; }
      public DateTime? DateValue { get; set; }
      public double? FloatValue { get; set; }
      public long? BigIntValue { get; set; }
      public string ItemDescription { get; set; }
      public string StringValue { get; set; }
      public short AlterHubId { get; set; }
      public DateTime AlterDate { get; set; }
      public string AlterUser { get; set; }

    }
  }
