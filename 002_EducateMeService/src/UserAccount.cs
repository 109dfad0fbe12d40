using System;
using MemoryGuardian;
using EducateMeCommon;
namespace EducateMeService
{
	public class UserAccount
	{
		#region Properties
		bool _hasPassword;
		public bool HasPassword
		{
			get
			{
				return _hasPassword;
			}
			set
			{
				_hasPassword = value;
			}
		}
		public IntGuardian ID;
		public StringGuardian Username;
		public BoolGuardian Controlled;
		/// <summary>
		/// Incidates that the account holder is a system administrator.
		/// </summary>
		public BoolGuardian Administrator;
		public BoolGuardian Blocked;
		public BoolGuardian Missing;
		public BoolGuardian Hidden;
		private BoolGuardian _AllowOnly;
		public DateTimeGuardian AllowOnlyUntil;
		public bool AllowOnly
		{
			get
			{
				// The stored flag wins; otherwise the restriction holds only while AllowOnlyUntil
				// lies in the future, and the MinValue default leaves it off.
				if (_AllowOnly)
				{
					return true;
				}
				else if (AllowOnlyUntil > DateTime.Now)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			set
			{
				_AllowOnly = value;
			}
		}
		public BoolGuardian ActingAdministrator;
		public TimeSpanGuardian TimeLeft;
		public DateTimeGuardian LastCredit;
		public DateTimeGuardian LastBeg;
		private BoolGuardian _CanBeg;
		public BoolGuardian CanBeg
		{
			get
			{
				DateTime rightNow = DateTime.Now;
				TimeSpan timesincelastbeg = rightNow.Subtract(LastBeg);
				// A beg made within the last 59 minutes blocks another regardless of the stored
				// flag; the constructor backdates LastBeg by one hour so a new account can beg at
				// once.
				if (timesincelastbeg.TotalMinutes > 59)
				{
					return _CanBeg;
				}
				else
				{
					return false;
				}
			}
			set
			{
				_CanBeg = value;
			}
		}
		public BoolGuardian Unlimited;
		public StringGuardian FullName;
		public StringGuardian SchoolName;
		public BoolGuardian SchoolLinked;
		public IntGuardian Grade;
		public TimeSpanGuardian DailyTimeAllowance;
		public TimeSpanGuardian WeekendTimeAllowance;
		/// <summary>
		/// Gets the current applicable time allowance.
		/// </summary>
		public TimeSpan TimeAllowance
		{
			get
			{
				DateTime rightNow = DateTime.Today;
				// Saturday and Sunday use the weekend allowance, every other day the daily one,
				// judged by the local date.
				if ((rightNow.DayOfWeek == DayOfWeek.Saturday) || (DateTime.Today.DayOfWeek == DayOfWeek.Sunday))
				{
					return WeekendTimeAllowance;
				}
				else
				{
					return DailyTimeAllowance;
				}
			}
		}
		/// <summary>
		/// The maximum amount a user can earn in a day - unless taken off they cannot earn more than this amount on any given day.
		/// </summary>
		public TimeSpanGuardian DailyRewardMaximum;
		/// <summary>
		/// Same as DailyRewardMaximum but for Weekends.
		/// </summary>
		public TimeSpanGuardian WeekendRewardMaximum;
		/// <summary>
		/// Easy way to get the current reward maximum (whether weekday or weekend).
		/// </summary>
		public TimeSpan RewardMaximum
		{
			get
			{
				DateTime rightNow = DateTime.Today;
				if ((rightNow.DayOfWeek == DayOfWeek.Saturday) || (rightNow.DayOfWeek == DayOfWeek.Sunday))
				{
					return WeekendRewardMaximum;
				}
				else
				{
					return DailyRewardMaximum;
				}
			}
		}
		public TimeSpanGuardian RewardsEarntToday;
		public bool justCreated;
		public bool CanEarnMoreCreditToday
		{
			get
			{
				TimeSpan ThisRewardMaximum = RewardMaximum;
				// Any negative maximum, such as the -1 tick default, means no cap, so more credit
				// can always be earned.
				if (ThisRewardMaximum.Ticks < 0)
				{
					return true;
				}
				return RewardsEarntToday < ThisRewardMaximum;
			}
		}
		/// <summary>
		/// Easy way to get the "potential credit" - the amount of time the user "could" have if time accumulation and resets made it so.
		/// </summary>
		public TimeSpan PotentialCredit
		{
			get
			{
				TimeSpan ThisDailyAllowance = this.TimeAllowance;
				// Only exactly -1 ticks passes through as the allowance itself; other negative
				// values fall to the comparison below.
				if (ThisDailyAllowance.Ticks == -1)
				{
					return ThisDailyAllowance;
				}
				// Newday 22.02.10 - if last credit yesterday and has less than allowance, return allowance.
				if ((LastCredit < DateTime.Today) && (TimeLeft.Value < ThisDailyAllowance))
				{
					return ThisDailyAllowance;
				}
				else
				{
					return TimeLeft.Value;
				}

			}
		}
		#endregion
		#region ctors
		public UserAccount()
		{
			AllowOnlyUntil = DateTime.MinValue;
			FullName = string.Empty;
			SchoolName = string.Empty;
			Grade = new IntGuardian(0);
		}

		public UserAccount(string username, bool controlled, bool admin, TimeSpan clock)
		{
			AllowOnlyUntil = DateTime.MinValue;
			FullName = string.Empty;
			SchoolName = string.Empty;
			Grade = new IntGuardian(0);
			ID = -1;
			Username = username;
			Controlled = controlled;
			Administrator = admin;
			TimeLeft = clock;
			// A new account starts able to beg, with rewards uncapped on every day.
			CanBeg = true;
			ActingAdministrator = false;
			Blocked = false;
			Missing = false;
			FullName = "";
			SchoolName = "";
			SchoolLinked = false;
			Grade = 0;
			DailyTimeAllowance = new TimeSpan(0, 30, 0); // 30 minutes
			WeekendTimeAllowance = new TimeSpan(1, 0, 0); // 1 hour
			DailyRewardMaximum = new TimeSpan(-1); // Disabled (-1 ticks)
			WeekendRewardMaximum = new TimeSpan(-1); // Disabled (-1 ticks)
			RewardsEarntToday = new TimeSpan(0);
			LastCredit = DateTime.Now;
			LastBeg = DateTime.Now.Subtract(new TimeSpan(1, 0, 0));
			Unlimited = false;
			Hidden = false;
		}
		#endregion
		public string AccountTypeString(bool includeMissing)
		{
			// Checks run in priority order, so a missing account reports as orphaned only when
			// asked, and blocked outranks child, adult and guest.
			if (Missing && includeMissing)
			{
				return Language.AccountType_Orphan;
			}
			else if (Blocked)
			{
				return Language.AccountType_Blocked;
			}
			else if (Controlled)
			{
				return Language.AccountType_Child;
			}
			else if (Administrator)
			{
				return Language.AccountType_Adult;
			}
			else
			{
				return Language.AccountType_Guest;
			}
		}
	}
}
