using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Core.Legal
{
    /// <summary>
    /// Whether a date of birth clears the minimum age of 14.
    /// </summary>
    public sealed class CheckBiometricAgeUseCase
    {
        private const int MinimumAge = 14;

        private readonly IClock _clock;

        public CheckBiometricAgeUseCase(IClock clock)
        {
            _clock = clock;
        }

        /// <summary>
        /// Fails for a date of birth in the future or one younger than the minimum age.
        /// </summary>
        public Result<bool> Execute(System.DateTime dateOfBirth)
        {
            // Evaluated against the clock's local day: the date of birth is compared as a calendar
            // date.
            System.DateTime today = _clock.UtcNow.ToLocalTime().Date;
            if (dateOfBirth.Date > today)
            {
                return Result<bool>.Fail("Enter a valid date of birth.");
            }

            if (AgeOn(dateOfBirth.Date, today) < MinimumAge)
            {
                return Result<bool>.Fail("Sorry, you're not old enough to use ZenneLor.");
            }

            return Result<bool>.Ok(true);
        }

        private static int AgeOn(System.DateTime dateOfBirth, System.DateTime date)
        {
            int age = date.Year - dateOfBirth.Year;
            if (date < dateOfBirth.AddYears(age))
            {
                age--;
            }

            return age;
        }
    }
}
