using EducateMeCommon;
using MemoryGuardian;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace EducateMeService
{
  public static class VoucherManager
  {
    // creates vouchers based on count and reward. Entries are separated by ';', each in the format:
    // [count]:[durationInMinutes]:[expiryInTicks]
    // returns a single string with all voucher codes
    public static string CreateVouchers(string command)
    {
      // All vouchers from one call share this base time, so their expiries match.
      DateTime dte_NOW = DateTime.Now;
      StringBuilder sb = new StringBuilder();

      string[] entries = command.Split(';');
      foreach(string individual in entries)
      {
        string[] controls = individual.Split(':');
        if(controls.Length == 3)
        {
          // Int32.Parse throws on a non-numeric count.
          int count = Int32.Parse(controls[0]);
          for(int i = 0; i < count; i++)
          {
            string voucherCode = CreateVoucherCode();
            Voucher v = new Voucher();
            v.code = voucherCode;
            TimeSpanGuardian reward;
            // A duration equal to StringTable.dp marks unlimited time, stored as a reward of -1
            // ticks.
            if(controls[1] != StringTable.dp)
              reward = new TimeSpanGuardian(new TimeSpan(0, Int32.Parse(controls[1]), 0));
            else
              reward = new TimeSpanGuardian(new TimeSpan(-1));
            v.reward = reward;
            // Expiry is creation time plus the given ticks. For example, 600000000 ticks adds one
            // minute.
            v.expiry = (DateTime)new DateTimeGuardian(dte_NOW.Add(new TimeSpan(Int64.Parse(controls[2]))));

            // save in memory and persistent storage
            activeVouchers.Add(v);                        
            VoucherManager.DB_SaveVoucher(v);

            // prepare return String
            sb.Append(VoucherString(v) + "$");
          }
        }
      }
      return sb.ToString();
    }

    // returns all vouchers as single String
    public static string ViewVouchers()
    {
      StringBuilder sb = new StringBuilder();

      foreach(Voucher v in activeVouchers)
      {
        // Only the stored row is deleted here. The entry stays in the list but is left out of the
        // output.
        if(v.expiry < DateTime.Now)
        {
          // when the voucher is expired then remove it
          DB_RemoveVoucher(v.code);
        }
        else
        {
          sb.Append(VoucherString(v)+"$");
        }
      }
      return sb.ToString();
    }

    // parses a voucher object into a meaningful (informative) string
    private static string VoucherString(Voucher v)
    {
      string expirydte = v.expiry.ToString();
      // Cuts at two characters before the first ':', dropping the hour and time. "24.12.2030
      // 14:05:00" gives "24.12.2030 ".
      expirydte = expirydte.Substring(0, expirydte.IndexOf(':')-2);

      string rewardText;
      // -1 ticks is the unlimited marker set in CreateVouchers.
      if(v.reward.Value.Ticks != -1)
        rewardText = (v.reward.Value.Hours>0?v.reward.Value.Hours.ToString()+" Std.":"")+
          (v.reward.Value.Minutes>0?v.reward.Value.Minutes.ToString("00")+" Min.":"");
      else
        rewardText = Language.GetString(StringTable.dx);

      // Expiries 1000 or more days away are shown with no expiry text.
      string expiryText = v.expiry.Subtract(DateTime.Now).Days >= 1000 ? "" :
          Language.GetString(StringTable.dz)+" "+expirydte;

      // Fields are joined by ';', and callers separate records with '$'.
      return v.code+";"+rewardText+";"+expiryText;
    }

    // creates voucher code, test if it exists already, otherwise return it
    private static string CreateVoucherCode()
    {
      string vCode = "";
      bool found = false;
      // Repeats until the five-character code matches no in-memory voucher.
      while(!found)
      {
        for(int i=0; i<5; i++)
        {
          // create voucher digits here
          int random = Random2.GetNext(0, 35);
          // Values below 10 become digits, and higher values become letters from 'A' (10 gives
          // 'A').
          if(random < 10) vCode += random.ToString();
          else vCode += Convert.ToChar(65+(random-10));
        }
        found = true;

        // In case we found a duplicate voucher (very unlikely)
        foreach(Voucher v in activeVouchers)
        {
          if(v.code == vCode)
          {
            vCode = "";
            found = false;
            break;
          }
        }
      }
      return vCode;
    }

    // returns if voucher object exists
    public static bool VoucherExists(string code)
    {
      foreach(Voucher v in activeVouchers)
      {
        // Expired vouchers count as absent even while still in the list.
        if(v.code == code && v.expiry > DateTime.Now)
        {
          return true;
        }
      }
      return false;
    }

    // redeems a voucher object by returning the reward (as timespan)
    public static TimeSpan RedeemVoucher(string code)
    {
      foreach(Voucher v in activeVouchers)
      {
        if(v.code == code && v.expiry > DateTime.Now)
        {
          TimeSpan reward = (TimeSpan)v.reward;
          // Returning right after Remove keeps the loop from continuing over the changed list.
          activeVouchers.Remove(v);
          DB_RemoveVoucher(v.code);
          return reward;
        }
      }
      // A zero reward means no valid voucher matched.
      return new TimeSpan(0);
    }

    // only needed for database access --------------------------

    // retrieves all voucher objects from persistent storage - discard voucher objects that are expired
    public static void DB_RetrieveAll()
    {
      // Replaces the in-memory list with the stored rows.
      activeVouchers.Clear();

      SQLiteDataReader sr = Server.database.Query(StringTable.eb);
      while(sr.Read())
      {
        Voucher v = new Voucher();
        // Column order is code, expiry ticks, reward ticks.
        v.code = sr.GetString(0);
        v.expiry = new DateTime(sr.GetInt64(1));
        v.reward = (TimeSpanGuardian)new TimeSpan(sr.GetInt64(2));
        if(v.expiry < DateTime.Now)
        {
          // when the voucher is expired then remove it
          DB_RemoveVoucher(v.code);
        }
        else
        { 
          activeVouchers.Add(v);
        }
      }
      sr.Close();
      sr.Dispose();
    }

    // removes a voucher object from persistent storage based on its code
    public static void DB_RemoveVoucher(string code)
    {
      // Doubling single quotes keeps the code inside the SQL string literal.
      string safeCode = code == null ? null : code.Replace("'", "''");
      Server.database.NonQuery(StringTable.ed +safeCode+"'");
    }

    // saves a voucher object to persistent storage
    public static void DB_SaveVoucher(Voucher v)
    {
      Server.database.Insert(StringTable.ef,
        new string[] { 
              StringTable.eh,
              StringTable.ej,
              StringTable.el },
        new string[] {
              "'"+v.code+"'",
              v.reward.Value.Ticks.ToString(),
              v.expiry.Ticks.ToString() });
    }

    // returns how many vouchers people can still redeem
    public static int VoucherCount()
    {
      return activeVouchers.Count;
    }

    // deletes all vouchers
    public static void DeleteVouchers()
    {
      activeVouchers.Clear();
      Server.database.NonQuery(StringTable.en);
    }

    /// <summary>
    /// A single shared list serves every caller.
    /// </summary>
    private static List<Voucher> activeVouchers = new List<Voucher>();

    // struct for the voucher
    public struct Voucher
    {
      public string code;
      public TimeSpanGuardian reward;
      public DateTime expiry;
    }
  }
}
