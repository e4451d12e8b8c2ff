using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Legal
{
    /// <summary>
    /// Decides whether a date of birth clears the minimum age for biometric processing and
    /// character capture. A date in the future is turned away as invalid.
    /// </summary>
    public sealed class CheckBiometricAgeUseCase
    {
        private const int MinimumAge = 14;

        private readonly IClock _clock;

        public CheckBiometricAgeUseCase(IClock clock) { _clock = clock; }

        public Result<bool> Execute(System.DateTime dateOfBirth)
        {
            System.DateTime today = _clock.UtcNow.ToLocalTime().Date;
            if (dateOfBirth.Date > today)
                return Result<bool>.Fail(Localizable.Text("Enter a valid date of birth."));

            if (AgeOn(dateOfBirth.Date, today) < MinimumAge)
                return Result<bool>.Fail(Localizable.Text("Sorry, you're not old enough to use ZenneLor."));

            return Result<bool>.Ok(true);
        }

        private static int AgeOn(System.DateTime dateOfBirth, System.DateTime date)
        {
            int years = date.Year - dateOfBirth.Year;
            if (date < dateOfBirth.AddYears(years)) years--;
            return years;
        }
    }
}
