/*
 * Static argument checks that log an error through LOG and then throw ArgumentException. The class
 * also converts between a DateTime and its span from the Unix epoch, and holds sentinel bounds
 * near DateTime's limits, an allowed time-of-day range and a helper for new IDs. The static
 * constructor sets the epoch after the field initializers have run and before any member can use
 * it.
 */
using System;
using CyneTro.Logging;

namespace Galvoza.Core.Utilities {


    /// <summary>
    /// Utility methods for dealing with timespan and datetime
    /// </summary>
    internal sealed class DateTimeUtil
    {
        /// <summary>
        /// The sentinels sit two years inside DateTime.MinValue and MaxValue, and IsMinDateTime and
        /// IsMaxDateTime test against them. MinUtcDateTime and MaxUtcDateTime lie one more year
        /// inside, so IsMinDateTime(MinUtcDateTime) is false.
        /// </summary>
        private static readonly DateTime   sm_minDateTime = DateTime.MinValue.AddYears(2) ;
        private static readonly DateTime   sm_maxDateTime = DateTime.MaxValue.AddYears(-2) ;

        /// <summary>
        /// A time of day may run from 12 hours before midnight to 37 hours after it, with both ends
        /// accepted by ValidTimeOfDay: 36 hours passes and 38 hours throws.
        /// </summary>
        private static readonly TimeSpan   sm_maxTimeOfDay = TimeSpan.FromHours(37) ;
        private static readonly TimeSpan   sm_minTimeOfDay = TimeSpan.FromHours(-12) ;

        /// <summary>
        /// Subtraction ignores DateTimeKind, so the result is the span from the epoch whatever the
        /// Kind of dateTime: one day after the epoch gives one day.
        /// </summary>
        public static TimeSpan ToPosixTimeStamp(DateTime dateTime) {
            return dateTime - sm_Epoch ; 
        }

        public static DateTime FromPosixTimeStamp(TimeSpan timestamp) {
            // Reverses ToPosixTimeStamp, and the result keeps the epoch's Unspecified Kind.
            return sm_Epoch.Add(timestamp) ;
        }

        /// <summary>
        /// Equal values pass, and only a strictly greater value is logged and rejected.
        /// </summary>
        public static void ParamNotGreaterThan(DateTime value, DateTime limit) {
            if ( value > limit ) {                
                LOG.ERROR(string.Format("'{0}' is greater than '{1}'", value, limit )) ;
                throw new ArgumentException("DateTime was greater than the limit") ;
            }
        }

        public static void ParamNotGreaterThan(Int64 value, Int64 limit) {
            if ( value > limit ) {                
                LOG.ERROR(string.Format("'{0}' is greater than '{1}'", value, limit )) ;
                throw new ArgumentException("DateTime was greater than the limit") ;
            }
        }

        /// <summary>
        /// Equal values pass, and only a strictly smaller value is logged and rejected.
        /// </summary>
        public static void ParamNotLessThan(DateTime value, DateTime limit) {
            if ( value < limit ) {                
                LOG.ERROR(string.Format("'{0}' is less than '{1}'", value, limit )) ;
                throw new ArgumentException("DateTime was less than the limit") ;
            }
        }


        public static void ParamNotNull(object value) {

            // Any value type arrives boxed and is rejected even though it is not null. A null
            // reference passes this test and is caught by the next one.
            if ( value is ValueType ) {
                LOG.ERROR(string.Format("Cannot check for null-ness with a ValueType" )) ;
                throw new ArgumentException("Cannot check for null-ness with a ValueType") ;                
            }

            if ( value == null ) {
                LOG.ERROR("Parameter was null") ;
                throw new ArgumentException("Parameter was null") ;                
            }
        }

        /// <summary>
        /// The range is half-open: min is allowed and max is not.
        /// </summary>
        public void ParamWithinRange(DateTime min, DateTime value , DateTime max ) {

            if ( value < min ) {
                LOG.ERROR(string.Format("DateTime value {0} was less than range minimum {1}", value, min)) ;
                throw new ArgumentException("DateTime was less than minimum range value") ;
            }

            if ( value >= max ) {
                LOG.ERROR(string.Format("DateTime value {0} was not less than range maximum {1}", value, max)) ;
                throw new ArgumentException("DateTime was not less than maximum range value") ;
            }
        
        }

        /// <summary>
        /// With min 0 and max 10, 9 passes, while 10 and -1 both throw.
        /// </summary>
        public void ParamWithinRange(Int64 min, Int64 value , Int64 max ) {

            if ( value < min ) {
                LOG.ERROR(string.Format("Integer value {0} was less than range minimum {1}", value, min)) ;
                throw new ArgumentException("Integer was less than minimum range value") ;
            }

            if ( value >= max ) {
                LOG.ERROR(string.Format("Integer value {0} was not less than range maximum {1}", value, max)) ;
                throw new ArgumentException("Integer was not less than maximum range value") ;
            }
        
        }

        public static void ValidTimeOfDay(TimeSpan timeOfDay) {
            if ( timeOfDay < MinTimeOfDay ) {
                LOG.ERROR("Time of day must be greater than MinTimeOfDay") ;
                throw new ArgumentException("Time of day must be greater than MinTimeOfDay") ;
            }
            if ( timeOfDay > MaxTimeOfDay ) {
                LOG.ERROR(string.Format("Time of day must be greater than MaxTimeOfDay")) ;
                throw new ArgumentException("Time of day must be greater than MaxTimeOfDay") ;
            }
        }


        public static void ParamNotNullOrEmpty(string value) {
            if ( string.IsNullOrEmpty(value) ) {
                LOG.ERROR("String value was either null or empty") ;
                throw new ArgumentException("String was either null or emtpy") ;
            }
        }

        public static void ParamNotNegative(Int64 value) {
            if ( value < 0 ) {
                LOG.ERROR("Integer was negative");
                throw new ArgumentException("Integer was negative") ;
            }
        }

        public static void ParamNotNegative(TimeSpan value) {
            if ( value < TimeSpan.Zero ) {
                LOG.ERROR(string.Format("Timespan was negative")) ;
                throw new ArgumentException("Timespan was negative") ;
            }
        }

        /// <summary>
        /// Equal from and to form a valid empty range.
        /// </summary>
        public static void ValidDateRange(DateTime utcFrom, DateTime utcTo) {
            if ( utcFrom > utcTo ) {
                LOG.ERROR(string.Format("Date range {0} to {1} was not valid",utcFrom, utcTo )) ;
                throw new ArgumentException("Invalid date range") ;
            }
        }

        public static void ParamNotNullOrEmpty(Array value) {
            // Length counts all elements, so a multidimensional array with any zero dimension is
            // rejected too.
            if ( value == null || value.Length < 1 ) {
                LOG.ERROR("Array value was either null or empty") ;
                throw new ArgumentException("Array value was either null or empty") ;
            }
        }

        public static DateTime MinUtcDateTime {
            get {
                return sm_minDateTime.AddYears(1) ;
            }
        }

        public static DateTime MaxUtcDateTime {
            get {
                return sm_maxDateTime.AddYears(-1) ;
            }
        }



        public static bool IsMaxDateTime(DateTime value) {
            return value >= sm_maxDateTime ;
        }

        public static bool IsMinDateTime(DateTime value) {
            return value <= sm_minDateTime ;
        }

        public static TimeSpan MaxTimeOfDay{
            get {
                return sm_maxTimeOfDay ;
            }
        }
        public static TimeSpan MinTimeOfDay {
            get {
                return sm_minTimeOfDay ;
            }
        }


        public static string GetNewID() {
            // Format "N" gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N") ;
        }

        static DateTimeUtil() {
            sm_Epoch = new DateTime(year: 1970, month: 1, day: 1, hour: 0, minute: 0, second: 0);
        }

        private static DateTime sm_Epoch;
    }
}
