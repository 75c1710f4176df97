// Stand-in for the maker's IDK: the codes a BA quits with.
namespace IDK.Core.ReturnCodes
{
    public enum BAReturnCode
    {
        Success = 0,
        WrongCpuArchitecture = 1,
        NotEligibleMachine = 2,
        InitializationFailed = 3,
    }
}
