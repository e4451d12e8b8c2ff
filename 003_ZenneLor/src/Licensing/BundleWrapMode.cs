namespace VelvoVo.ZenneLor.Contracts.Licensing
{
    // Travels as a lowercase string on the wire (the grant DTO's wrap_mode is a
    // string, not a number). Constants, not an enum, because that's what every
    // branch actually compares against — a stray wire value just matches nothing
    // and fails the same way an unknown string does.
    public static class BundleWrapMode
    {
        public const string Account = "account";
        public const string Device = "device";
        public const string Loan = "loan";
    }
}
