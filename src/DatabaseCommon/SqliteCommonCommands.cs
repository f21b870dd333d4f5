/*
 * Prepares commands for the FileDatastore, KnownValue, Event and checkout tables. Each method adds
 * parameters without setting their values, so the caller fills them and executes the command,
 * often many times. Parameters are added and never cleared, so each method needs a fresh command.
 * CheckoutCurrentViaDisconnection keeps one ClientName and an IsUser flag, and the queries over it
 * match ClientName against @Username or @ComputerName according to that flag.
 */
using System.Data;
using System.Data.SQLite;

namespace TELRAVIK.VLM.DatabaseCommon
{
    /// <summary>
    /// Commands that more than one writer or reader uses. Each sets the command's text and parameters and returns the command.
    /// </summary>
    internal static class SqliteCommonCommands
    {
        public static SQLiteCommand ReadFileDatastore(this SQLiteCommand command)
        {
            // Takes the GUID of a well-known row, such as those in KnownValues, and returns its
            // Contents.
            command.CommandText = @"SELECT Contents
                                    FROM FileDatastore
                                    WHERE FileDatastore_GUID = @ID";
            command.Parameters.Add("@ID", DbType.String);
            return command;
        }

        public static SQLiteCommand UpdateFileDatastore(this SQLiteCommand command)
        {
            // A row conflicting on a unique key is replaced; LastModified takes a tick count.
            command.CommandText = @"INSERT OR REPLACE INTO FileDatastore (FileDatastore_GUID, Contents, LastModified)
                                    VALUES (@ID, @Contents, @LastModified)";
            command.Parameters.Add("@ID", DbType.String);
            command.Parameters.Add("@Contents", DbType.String);
            command.Parameters.Add("@LastModified", DbType.Int64);
            return command;
        }

        public static SQLiteCommand UpdateKnownValue(this SQLiteCommand command)
        {
            // A row conflicting on a unique key is replaced, so setting a known value twice keeps
            // the last one.
            command.CommandText = @"INSERT OR REPLACE INTO KnownValue (KnownValue_GUID, Value)
                                    VALUES (@ID, @Value)";
            command.Parameters.Add("@ID", DbType.String);
            command.Parameters.Add("@Value", DbType.String);
            return command;
        }

        public static SQLiteCommand UpdateEvent(this SQLiteCommand command)
        {
            // Changes no row when no event has the given GUID.
            command.CommandText = @"UPDATE Event
                                    SET Time = @Time
                                    WHERE Event_GUID = @ID";
            command.Parameters.Add("@ID", DbType.String);
            command.Parameters.Add("@Time", DbType.Int64);
            return command;
        }

        public static SQLiteCommand InsertEvent(this SQLiteCommand command)
        {
            // A plain INSERT: a row that breaks a constraint raises an SQLite constraint error,
            // which ExecuteNonQueryAndIgnoreExceptions can turn into 0 rows changed.
            command.CommandText = @"INSERT INTO Event (Event_GUID, Time)
                                    VALUES (@ID, @Time)";
            command.Parameters.Add("@ID", DbType.String);
            command.Parameters.Add("@Time", DbType.Int64);
            return command;
        }

        // A row of the same client and package may still stand: it is left as it is.
        public static SQLiteCommand InsertCheckoutCurrentViaDisconnection(this SQLiteCommand command)
        {
            command.CommandText = @"INSERT OR IGNORE INTO CheckoutCurrentViaDisconnection (Checkout_GUID, PackageName, PackageVersion, IsUser, ClientName, CheckoutTime, InitialDisconnectionTime, ExpirationDate)
                                    VALUES (@Checkout_GUID, @PackageName, @PackageVersion, @IsUser, @ClientName, @CheckoutTime, @InitialDisconnectionTime, @ExpirationDate)";
            command.Parameters.Add("@Checkout_GUID", DbType.String);
            command.Parameters.Add("@PackageName", DbType.String, 64);
            command.Parameters.Add("@PackageVersion", DbType.String, 32);
            // IsUser selects whether ClientName is read as a username or a computer name by the
            // queries below.
            command.Parameters.Add("@IsUser", DbType.Int64);
            command.Parameters.Add("@ClientName", DbType.String, 64);
            command.Parameters.Add("@CheckoutTime", DbType.Int64);
            command.Parameters.Add("@InitialDisconnectionTime", DbType.Int64);
            command.Parameters.Add("@ExpirationDate", DbType.Int64);
            return command;
        }

        // Moves the package's checkout via disconnection of the client (a user by @Username, a computer by @ComputerName) into CheckoutDuration.
        public static SQLiteCommand InsertCheckoutDurationFromDisconnection(this SQLiteCommand command)
        {
            // Username and ComputerName come from the parameters for every moved row, not from the
            // stored row, so both must be set. There is no version filter, so every version of the
            // package for that client moves. For IsUser true and ClientName x, a row matches when
            // @Username is x. Run this before DeleteCheckoutCurrentViaDisconnection with the same
            // values, since the delete removes the rows this copies.
            command.CommandText = @"INSERT INTO CheckoutDuration (Checkout_GUID, PackageName, PackageVersion, Username, ComputerName, CheckoutTime, CheckoutResult, CheckinTime, CheckinSource)
                                    SELECT Checkout_GUID, PackageName, PackageVersion, @Username, @ComputerName, CheckoutTime, @CheckoutResult, @CheckinTime, @CheckinSource
                                    FROM CheckoutCurrentViaDisconnection
                                    WHERE PackageName = @PackageName AND ClientName = CASE WHEN IsUser = TRUE THEN @Username ELSE @ComputerName END";
            command.Parameters.Add("@CheckoutResult", DbType.Int64);
            command.Parameters.Add("@CheckinTime", DbType.Int64);
            command.Parameters.Add("@CheckinSource", DbType.Int64);
            command.Parameters.Add("@PackageName", DbType.String, 64);
            command.Parameters.Add("@Username", DbType.String, 64);
            command.Parameters.Add("@ComputerName", DbType.String, 64);
            return command;
        }

        public static SQLiteCommand DeleteCheckoutCurrentViaDisconnection(this SQLiteCommand command)
        {
            // Uses the same matching rule as the insert into CheckoutDuration above.
            command.CommandText = @"DELETE FROM CheckoutCurrentViaDisconnection
                                    WHERE PackageName = @PackageName AND ClientName = CASE WHEN IsUser = TRUE THEN @Username ELSE @ComputerName END";
            command.Parameters.Add("@PackageName", DbType.String, 64);
            command.Parameters.Add("@Username", DbType.String, 64);
            command.Parameters.Add("@ComputerName", DbType.String, 64);
            return command;
        }

        // Checkout time, username, computer name and whether the license is in use by disconnection.
        public static SQLiteCommand ReadCurrentlyInUseLicenses(this SQLiteCommand command)
        {
            // Only confirmed checkouts are read from CheckoutCurrent, and COALESCE turns missing
            // names into empty strings. A disconnection row with IsUser false and ClientName PC1
            // yields an empty username, PC1 and TRUE. UNION ALL keeps duplicate rows, and
            // @PackageName filters both halves.
            command.CommandText = @"SELECT CheckoutTime, COALESCE(Username, ''), COALESCE(ComputerName, ''), FALSE
                                    FROM CheckoutCurrent
                                    WHERE PackageName = @PackageName AND ConfirmedCheckout = TRUE
                                    UNION ALL
                                    SELECT CheckoutTime, CASE WHEN IsUser = TRUE THEN ClientName ELSE '' END, CASE WHEN IsUser = TRUE THEN '' ELSE ClientName END, TRUE
                                    FROM CheckoutCurrentViaDisconnection
                                    WHERE PackageName = @PackageName";
            command.Parameters.Add("@PackageName", DbType.String, 64);
            return command;
        }
    }
}
