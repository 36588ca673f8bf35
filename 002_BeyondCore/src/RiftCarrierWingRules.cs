namespace Beyond.Core {
    /// <summary>Pure Carrier wing-sequencing policy.</summary>
    public static class RiftCarrierWingRules {
        public const int Slots=8;
        /// <summary>Reserve/admit before instantiation so no live Carrier can exist without a representable wing.</summary>
        public static bool CanAdmit(int limit,int adults,int wingPopulation,bool carrier,bool continuous=false){
            // A continuous encounter doubles the allowed limit to 200.
            int range=continuous?200:100;
            if(limit<=0||limit>range||adults<0||wingPopulation<0)return false;
            // A Carrier and its whole wing must fit together.
            return (long)adults+wingPopulation+1+(carrier?Slots:0)<=limit;
        }
        public static bool ReleaseWindow(int slot,double age){
            // Each slot has a release window of 0.2 seconds, starting at its release age.
            return slot>=0&&slot<Slots&&double.IsFinite(age)&&age>=ConclaveRoster.CarrierRelease(slot)&&age-ConclaveRoster.CarrierRelease(slot)<=0.2;
        }
        // Each wing slot can be consumed only once.
        public static bool Consume(int mask,int slot,out int next){next=mask;if(mask<0||mask>255||slot<0||slot>=Slots||(mask&(1<<slot))!=0)return false;next=mask|(1<<slot);return true;}
    }
}
