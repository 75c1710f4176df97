// Stand-in for the WiX BA API: the arguments of the events that Burn raises on a BA while it detects and plans.
namespace WixToolset.BootstrapperApplicationApi
{
    using System;

    public abstract class CancellableEventArgs : EventArgs
    {
        /// <summary>Set by the BA to stop the operation.</summary>
        public bool Cancel { get; set; }
    }

    public abstract class StatusEventArgs : EventArgs
    {
        protected StatusEventArgs(int status)
        {
            Status = status;
        }

        /// <summary>The operation's HRESULT: 0 where it succeeded.</summary>
        public int Status { get; }
    }

    public class DetectBeginEventArgs : CancellableEventArgs
    {
    }

    public class DetectPackageBeginEventArgs : CancellableEventArgs
    {
        public DetectPackageBeginEventArgs(string packageId)
        {
            PackageId = packageId;
        }

        public string PackageId { get; }
    }

    public class DetectCompleteEventArgs : StatusEventArgs
    {
        public DetectCompleteEventArgs(int status)
            : base(status)
        {
        }
    }

    public class PlanBeginEventArgs : CancellableEventArgs
    {
        public PlanBeginEventArgs(int packageCount)
        {
            PackageCount = packageCount;
        }

        public int PackageCount { get; }
    }

    public class PlanPackageBeginEventArgs : EventArgs
    {
        public PlanPackageBeginEventArgs(string packageId, RequestState recommendedState, bool cached)
        {
            PackageId = packageId;
            RecommendedState = recommendedState;
            Cached = cached;
            State = recommendedState;
        }

        public string PackageId { get; }

        public RequestState RecommendedState { get; }

        /// <summary>Whether the package's payload is in Burn's package cache.</summary>
        public bool Cached { get; }

        /// <summary>The state the BA asks for; the recommended one unless the BA changes it.</summary>
        public RequestState State { get; set; }
    }

    public class PlanCompleteEventArgs : StatusEventArgs
    {
        public PlanCompleteEventArgs(int status)
            : base(status)
        {
        }
    }
}
