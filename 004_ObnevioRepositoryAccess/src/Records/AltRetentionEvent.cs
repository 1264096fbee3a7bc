using System;

namespace Obnevio.RepositoryAccess.Records
{
   /// <summary>
   /// Use this class to specify to a <see cref="Holds"/> object which retention
   /// events to trigger.
   /// </summary> 
   [Serializable()]
   public class AltRetentionEvent
   {
      private int evtId;
      private int entryId;
      /// <summary>
      /// Holds the trigger date exactly as set; no time zone conversion is applied in this class.
      /// </summary>
      private DateTime dt;

      /// <summary>
      /// Gets the alternate retention event ID of this object as an <see cref="Int32"/>.
      /// </summary> 
      /// <returns>An <see cref="Int32"/> representing the alternative retention event ID.</returns>
      public int EventId
      {
         get { return evtId; }
         // Setters are internal, so callers outside the assembly can read the event but cannot
         // change which event or entry it targets.
         internal set { evtId = value; }
      }

      /// <summary>
      /// Gets the entry ID that specifies the entry onto which this retention event applies.
      /// </summary>
      /// <returns>An <see cref="Int32"/> containing the entry ID.</returns>
      public int EntryId
      {
         get { return entryId; }
         internal set { entryId = value; }
      }


      /// <summary>
      /// Gets the trigger date as a <see cref="DateTime"/>.
      /// </summary>
      /// <returns>A <see cref="DateTime"/> containing the trigger date.</returns>
      public DateTime TriggerDate
      {
         get { return dt; }
         internal set { dt = value; }
      }
   }
}
