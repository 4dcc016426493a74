using System;

namespace NetNetServiceExe
{
    /**
   	 * The <code>Constants</code> class contains all the constant field variables,
   	 * which are used in the application.
   	 * Note that any modifications to this class will effect global system configuration.
   	 **/
    public class Constants
    {
        /**
         * Maximum length for user name field in the database
         */
        public const short DB_USER_NAME_LEN = 13;

        /**
         * Maximum length for password field in the databases
         */
        public const short DB_PASSWORD_LEN = 13;

        /**
         * Maximum length for client id field
         */
        public const short CTCLIDLEN = 6;

        /**
         * Maximum length for broker ID
         */
        public const short BROKERID_LEN = 5;

        /**
         * Maximum length for dealer ID
         */
        public const short DEALERID_LEN = 15;

        /**
         * Maximum length for IP address
         */
        public const short IPADDRESS_LEN = 32;

        /**
         * Maximum length for broker name
         */
        public const short BROKER_NAME_LEN = 40;

        /**
         * Maximum length for member id
         */
        public const short MEMBER_ID_LENGTH = 5;

        /**
         * Maximum length of error string
         */
        public const short MAX_ERROR_STRING_LENGTH = 500;

        /**
         * Maximum length of database type.
         */
        public const short MAX_DATABASE_TYPE_LENGTH = 100;

        /**
         * Version for C# manager
         */
        public const String C_S_MANAGER_VER_9105 = "9.1.0.5";

        /**
         * Version for C# manager more than or equal to 9.1.0.5
         */
        public const String C_S_MANAGER_VER_9105_PLUS = "9.1.0.5+";
    }
}
