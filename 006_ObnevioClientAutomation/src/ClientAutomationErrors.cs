/*
 * Builds a table that turns numeric error codes into English message text, so a code can be shown
 * or logged as a readable sentence. The one static method creates a new Dictionary on every call
 * and fills it with three separate blocks of keys: codes 0x2328–0x253F (decimal 9000–9535), a web
 * API block 0x26AC–0x26BF (9900–9919), and client-side codes 0x300–0x5A2 (768–1442). Nothing is
 * cached and no state is kept between calls, so no call order is needed. Callers who look codes up
 * often should keep the returned instance rather than rebuild it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
namespace Obnevio.ClientAutomation
{
    /// <summary>
    /// Has no fields and no instance state, so nothing needs to be set up before calling GetErrors.
    /// Being internal, it can be reached only from code in the same assembly. Being static, it
    /// cannot be instantiated or subclassed, so the table can only be changed by editing the
    /// assignments in the method below.
    /// </summary>
    internal static class ClientAutomationErrors
    {
        /// <summary>
        /// Get a Dictionary of Obnevio Server error codes
        /// </summary>
        /// <remarks>
        /// This method will generate over 700 entries in the Dictionary. Only
        /// request this once, maybe during application init.
        /// </remarks>
        /// <returns>Dictionary that maps from int code to string description of error</returns>
        public static Dictionary<int, string> GetErrors()
        {
            // The starting capacity of 750 is larger than the 719 distinct keys assigned below:
            // 532 in the first block, 19 in the web API region and 168 in the client block.
            // Because of that margin the dictionary does not have to grow and rehash while it is
            // being filled. If more codes push the total past 750, the assignments still work and
            // only cost one resize. Int32 and String are the same types as int and string, so this
            // matches the declared return type exactly.
            var err_result = new Dictionary<Int32, String>(750);

            // Every entry uses the indexer rather than Add, so assigning a key that already exists
            // silently replaces the earlier message instead of throwing. A new line that reuses an
            // existing code would hide the old text without any error, so check for the key before
            // adding one. Keys are written in hexadecimal and compare as plain ints: 0x2328 is
            // 9000 in decimal. Each code in this run is 9000 plus its offset from 0x2328, for
            // example 0x2332 is 9010.
            err_result[0x2328] = "Operation or command invalid for the requested type of object.";
            err_result[0x2329] = "Entry not found.";
            err_result[0x232a] = "Object already exists.";
            err_result[0x232b] = "The requested portion of the document does not exist.";
            err_result[0x232c] = "File input/output error.";
            err_result[0x232d] = "Volume is read-only.";
            err_result[0x232e] = "Volume not found.";
            err_result[0x232f] = "Path too long.";
            err_result[0x2330] = "General database error.";
            err_result[0x2331] = "Out of space on device.";
            // Sign-in problems are spread over several codes: 0x2332 (9010) for a wrong name or
            // password and 0x2333 (9011) for a locked account. Later, 0x23C0 (9152) and 0x23C1
            // (9153) cover two specific lock reasons. Code that reacts to a locked account has to
            // test each of these codes it cares about, because they are separate keys with no
            // shared prefix in the text.
            err_result[0x2332] = "The user account name or password is incorrect.";
            err_result[0x2333] = "Account locked.";
            err_result[0x2334] = "Trustee not found.";
            err_result[0x2335] = "Access denied.";
            err_result[0x2336] = "Entry locked.";
            err_result[0x2337] = "Template not found.";
            err_result[0x2338] = "Could not find the field specified, or the field is not part of the specified template.";
            err_result[0x2339] = "Bad field value.";
            err_result[0x233a] = "Repository not found.";
            // Message text is not unique across the table. 0x233B (9019) here and 0x315 (789) in
            // the client block both map to "Invalid object name.", so the text cannot be turned
            // back into a single code. Compare the numeric codes when the source of an error
            // matters, and use the string only for display.
            err_result[0x233b] = "Invalid object name.";
            err_result[0x233c] = "The parameter is out of range or too long.";
            err_result[0x233d] = "Page not found.";
            err_result[0x233e] = "Volume currently locked or in use.";
            err_result[0x233f] = "Template currently locked or in use.";
            err_result[0x2340] = "Field currently locked or in use.";
            // 0x2341 (9025) and 0x2342 (9026) each cover more than one cause in one sentence,
            // joined with "or". A single code here does not say which of those causes applied, so
            // callers cannot tell them apart by key alone.
            err_result[0x2341] = "Error reading repository information, or the repository is misconfigured.";
            err_result[0x2342] = "VOLUME.ID file bad, or volume otherwise corrupt.";
            err_result[0x2343] = "Password would violate password policy.";
            err_result[0x2344] = "Missing required data from request.";
            err_result[0x2345] = "The maximum number of repositories that this server instance is licensed for has been reached.";
            // The licence-limit codes 0x2345–0x2348 (9029–9032) follow each other. 0x2346 (9030)
            // lists three separate reasons a log-in can be refused in one message. Showing this
            // text to a user gives all three possibilities, because the code alone does not say
            // which one occurred.
            err_result[0x2346] = "Log in failed because the number of sessions has reached the licensed limit, or the user account has reached its session limit, or no named user license has been allocated to the user account.";
            err_result[0x2347] = "The maximum number of volumes has been reached.";
            err_result[0x2348] = "The maximum number of fields has been reached.";
            err_result[0x2349] = "Your folder tree contains too many levels.";
            err_result[0x234a] = "The maximum number of entries has been reached.";
            err_result[0x234b] = "The current request could not be performed because there are too many existing operations running.";
            // 0x234C (9036) "Unknown internal error." is a different key from 0x300 (768) "Unknown
            // error." in the client block. The two are not merged, so code that treats "unknown"
            // errors specially has to list both numbers.
            err_result[0x234c] = "Unknown internal error.";
            err_result[0x234d] = "Invalid session.";
            err_result[0x234e] = "Invalid content repository handle.";
            err_result[0x234f] = "Multistatus response.";
            err_result[0x2350] = "Buffer size was insufficient to complete the request.";
            err_result[0x2351] = "The maximum number of templates has been reached.";
            // 0x2352 (9042) "The request has timed out." and the client-side 0x310 (784)
            // "Operation timed out." are separate keys with similar wording. Retry or timeout
            // handling keyed on one code will not match the other.
            err_result[0x2352] = "The request has timed out.";
            err_result[0x2353] = "Could not obtain a connection to the database.";
            err_result[0x2354] = "Invalid volume path.";
            err_result[0x2355] = "The operation cannot complete because an object is locked.";
            err_result[0x2356] = "The repository is not recognized as a valid repository in this Obnevio instance.";
            err_result[0x2357] = "The object has been modified since it was last read.";
            err_result[0x2358] = "The security identifier is not valid for Obnevio.";
            err_result[0x2359] = "A session cannot terminate itself.";
            err_result[0x235a] = "Invalid column identifier.";
            err_result[0x235b] = "The specified operation is not recognized.";
            err_result[0x235c] = "The specified operation was aborted by the user.";
            err_result[0x235d] = "Insufficient space on target device.";
            err_result[0x235e] = "Another operation on which this operation depends failed.";
            err_result[0x235f] = "Input/output operations are not possible on logical volumes.";
            err_result[0x2360] = "Please mount the correct volume.";
            err_result[0x2361] = "The specified XML document is invalid.";
            err_result[0x2362] = "The object has been deleted.";
            err_result[0x2363] = "Operation failed due to entry sharing violation.";
            // 0x2364 (9060) "Annotation not found." has the same wording as the client code 0x44B
            // (1099). This is another case where identical text belongs to two keys, so the text
            // alone cannot identify which of them was raised.
            err_result[0x2364] = "Annotation not found.";
            err_result[0x2365] = "Folder not empty.";
            // No value is assigned to 0x2366 (9062), between 9061 and 9063, so a lookup of that
            // code finds nothing. Callers should use TryGetValue, or ContainsKey before reading.
            // The Dictionary indexer throws KeyNotFoundException for any code that is not listed
            // here, including codes from outside all three blocks.
            err_result[0x2367] = "The entry is locked and cannot be modified, or the object needs to be refreshed before it can be updated.";
            err_result[0x2368] = "The maximum number of annotations per page has been exceeded.";
            err_result[0x2369] = "The annotations cannot be linked because their types do not match.";
            err_result[0x236a] = "One or more required fields were omitted or had a blank value.";
            err_result[0x236b] = "The current session has been terminated.";
            err_result[0x236c] = "Operation not permitted on shortcuts.";
            err_result[0x236d] = "Could not load SQL files.";
            err_result[0x236e] = "Encountered a WMI error.";
            err_result[0x236f] = "Could not access the Obnevio WMI namespace.";
            err_result[0x2370] = "The value provided failed to satisfy the constraint on the field.";
            err_result[0x2371] = "This user is not allowed to log in using a password.";
            err_result[0x2372] = "This user is not allowed to change their password.";
            err_result[0x2373] = "This password has expired and must be changed.";
            err_result[0x2374] = "Your temporary password has expired. Please contact your Obnevio";
            err_result[0x2375] = "Tag not found.";
            err_result[0x2376] = "This operation only supports the use of security tags.";
            err_result[0x2377] = "Repository property not found.";
            err_result[0x2378] = "Trustee attribute not found.";
            err_result[0x2379] = "The maximum number of notification subscriptions has been reached.";
            err_result[0x237a] = "An invalid identifier was used to configure the server notification callback.";
            err_result[0x237b] = "This file should be converted internally.";
            // The query-parsing codes run from 0x237C (9084) to 0x2383 (9091). 0x237F (9087)
            // forbids more than one CONTAINS expression in a query. 0x246E (9326) later states a
            // similar rule for the WHERE clause. Both keys exist side by side, so handling for
            // that case should test both.
            err_result[0x237c] = "A syntax error was encountered while processing the search or query statement.";
            err_result[0x237d] = "An unrecognized character was encountered.";
            err_result[0x237e] = "An unrecognized name was encountered.";
            err_result[0x237f] = "Only a single CONTAINS expression is permitted in a query.";
            err_result[0x2380] = "One or more terms in the query contains a mismatched or unsupported data type.";
            err_result[0x2381] = "The name of the column is ambiguous.";
            err_result[0x2382] = "The number of arguments supplied to the function is incorrect.";
            err_result[0x2383] = "An end-of-file or end-of-input was encountered unexpectedly. Check for unterminated strings and open parentheses or brackets.";
            err_result[0x2384] = "Error copying VOLUME.ID.";
            err_result[0x2385] = "Invalid object identifier.";
            err_result[0x2386] = "The requested link type was not found.";
            err_result[0x2387] = "The requested entry link was not found.";
            err_result[0x2388] = "Stamp not found.";
            err_result[0x2389] = "Existing public or personal stamps cannot be modified.";
            // The version-control codes run from 0x238A (9098) to 0x238F (9103). They cover the
            // required state for checking out, checking in and finding versions. Each state has
            // its own key, so a caller can branch on the number to tell "already checked out"
            // (0x238B, 9099) from "must be checked out first" (0x238C, 9100).
            err_result[0x238a] = "The operation requires that the document be put under version control.";
            err_result[0x238b] = "The document is already checked out.";
            err_result[0x238c] = "The operation requires that the document be checked out first.";
            err_result[0x238d] = "The operation requires that the document be checked in first.";
            err_result[0x238e] = "The specified document version could not be found.";
            err_result[0x238f] = "The specified version label could not be found.";
            err_result[0x2390] = "A domain user can be linked with a maximum of one repository user.";
            err_result[0x2391] = "A read-only session is not permitted to perform this operation.";
            err_result[0x2392] = "The HTTP response is invalid.";
            err_result[0x2393] = "An HTTP request resulted in an error.";
            err_result[0x2394] = "PasswordProtector's encryption failed.";
            err_result[0x2395] = "Mount the repository before attempting this operation. Check that the Obnevio server has";
            err_result[0x2396] = "The database schema is the wrong type or is not a supported version.";
            // The records-management messages begin at 0x2397 (9111) and come back in several
            // later runs rather than one block. Examples are 0x23E2–0x23FB (9186–9211) and
            // 0x24A2–0x24AA (9378–9386). Grouping codes by subject therefore cannot rely on
            // numeric ranges alone.
            err_result[0x2397] = "The referenced records management object was not found.";
            err_result[0x2398] = "The briefcase file is invalid or corrupt.";
            err_result[0x2399] = "This password is invalid because it has been used before.";
            err_result[0x239a] = "A record series' parent must be the root folder or another record series.";
            err_result[0x239b] = "The operation is not permitted in the current object's records management state.";
            err_result[0x239c] = "One or more of the selected events are not valid for this records management object.";
            err_result[0x239d] = "The entry is not eligible for final disposition.";
            err_result[0x239e] = "A final disposition type of destruction cannot be assigned to a records management object that is marked as permanent.";
            err_result[0x239f] = "The template is assigned to one or more entries and must be unassigned before it can be deleted.";
            err_result[0x23a0] = "The tag is assigned to one or more entries and must be unassigned before it can be deleted.";
            err_result[0x23a1] = "The user key pair could not be found.";
            err_result[0x23a2] = "The template is assigned to one or more entries in the recycle bin. These entries must be purged before it can be deleted.";
            err_result[0x23a3] = "Initiating background recycle bin purge failed.";
            err_result[0x23a4] = "The tag is assigned to one or more entries in the recycle bin. These entries must be purged before it can be deleted.";
            err_result[0x23a5] = "Audit reason not found.";
            err_result[0x23a6] = "An audit reason was not specified, or an invalid reason was specified.";
            err_result[0x23a7] = "The number of named user accounts has exceeded the licensed limit.";
            err_result[0x23a8] = "The briefcase failed to import.";
            err_result[0x23a9] = "The briefcase failed to export.";
            err_result[0x23aa] = "The operation could not be completed because the volume is offline.";
            err_result[0x23ab] = "The search engine is offline.";
            err_result[0x23ac] = "The search engine encountered an internal error. Please check the search engine error log for more details.";
            err_result[0x23ad] = "Page text out of range.";
            err_result[0x23ae] = "Location data out of range.";
            err_result[0x23af] = "Thumbnail data out of range.";
            err_result[0x23b0] = "Unrecognized query language dialect.";
            err_result[0x23b1] = "Link group does not exist.";
            err_result[0x23b2] = "Duplicate link numbers in a link group are not allowed.";
            err_result[0x23b3] = "No such document in the link group.";
            err_result[0x23b4] = "No such document in the link group.";
            err_result[0x23b5] = "The version number is out of range.";
            err_result[0x23b6] = "Unable to parse the response returned by the search engine.";
            err_result[0x23b7] = "Unable to obtain the context hit.";
            // No value is assigned to 0x23B9 (9145), between 0x23B8 (9144) and 0x23BA (9146). A
            // lookup of 9145 fails the same way as any other missing key.
            err_result[0x23b8] = "Individual search term locations missing in the search result.";
            // The text contains the literal marker [1] where a name from the failing query
            // belongs. Nothing in this method fills it in, so callers get the marker exactly as
            // written and must replace it themselves if they want the real value in the message.
            // Each \" escape puts an actual double-quote character into the string. The markers in
            // 0x23BA–0x23BF (9146–9151) follow this same pattern.
            err_result[0x23ba] = "A correlation name \"[1]\" is specified multiple times in the FROM clause.";
            err_result[0x23bb] = "A volume already exists at the specified path.";
            err_result[0x23bc] = "A column prefix \"[1]\" does not match with a table name or alias name used in the query.";
            err_result[0x23bd] = "A correlation name \"[1]\" has the same exposed name of a table.";
            err_result[0x23be] = "Two tables have the same exposed name \"[1]\" in the FROM clause.";
            err_result[0x23bf] = "Ambiguous column \"[1]\" exists in the query.";
            // 0x23C0 (9152) and 0x23C1 (9153) give the two specific lock reasons, inactivity and
            // failed attempts. 0x2333 (9011) is the general locked-account code. All three are
            // distinct keys, so a single equality test catches only one of them.
            err_result[0x23c0] = "Account locked: exceeded maximum period of inactivity.";
            err_result[0x23c1] = "Account locked: too many unsuccessful log in attempts.";
            err_result[0x23c2] = "The fields cannot be merged because they have incompatible types, lengths, or constraints.";
            err_result[0x23c3] = "A literal is missing a final quote in the search query.";
            err_result[0x23c4] = "An image thumbnail could not be generated.";
            err_result[0x23c5] = "The password policy does not allow passwords to contain the user's name.";
            err_result[0x23c6] = "The password does not meet the minimum length requirement of the password policy.";
            err_result[0x23c7] = "The type of field selected cannot be displayed in a folder listing.";
            err_result[0x23c8] = "Invalid system search type.";
            err_result[0x23c9] = "Invalid date format.";
            err_result[0x23ca] = "Invalid date/time format.";
            err_result[0x23cb] = "The Temporary Password option may not be enabled by users on their own account or for users that are not allowed to change their password.";
            err_result[0x23cc] = "Invalid template XML definition.";
            // 0x23CD (9165) and 0x23D9 (9177) tell the reader to look in the Event Viewer on the
            // server machine. The table only stores the wording, so any extra detail has to come
            // from that log rather than from this code or message.
            err_result[0x23cd] = "Could not connect to DBMS server. Please check the Event Viewer on the Obnevio Server machine for more information.";
            err_result[0x23ce] = "Could not initialize Web-Based Enterprise Management (WBEM) for the WMI subsystem.";
            err_result[0x23cf] = "Document locked with a persistent lock.";
            err_result[0x23d0] = "Maximum number of fields in a template reached.";
            err_result[0x23d1] = "Timed out waiting for a search operation to complete.";
            err_result[0x23d2] = "Date/time out of range.";
            err_result[0x23d3] = "Another document in the link group has already been locked.";
            err_result[0x23d4] = "Insufficient privileges to change account privileges for your own account.";
            err_result[0x23d5] = "A reason is required when freezing records.";
            err_result[0x23d6] = "The action is forbidden because the entry or one of its descendants is frozen.";
            err_result[0x23d7] = "Attempt to call an unrecognized function.";
            err_result[0x23d8] = "Invalid function arguments.";
            err_result[0x23d9] = "Encountered an error with the ODBC driver. Please check the event viewer on the Obnevio Server machine for more information.";
            err_result[0x23da] = "Invalid time format.";
            err_result[0x23db] = "License lacks feature activation required for the requested operation.";
            err_result[0x23dc] = "The specified template field is not assigned to this entry.";
            err_result[0x23dd] = "The specified operator is not supported for the requested search type.";
            // C# gives no special meaning to the percent sign in a normal string literal, so "%%"
            // is stored as two percent characters. Each \" becomes a real quote around #29A. If
            // this text is later passed to a routine that treats percent signs as format markers,
            // the doubling will be read by that routine, not by C#. The key is 0x23DE (9182).
            err_result[0x23de] = "Search terms that begin with '%%' or '#' must be enclosed in quotes. For example, to search for the string '#29A', use '\"#29A\"'.";
            err_result[0x23df] = "The operation is not permitted because the volume is permanent.";
            err_result[0x23e0] = "The entry is not frozen or the freeze was not found.";
            err_result[0x23e1] = "An entry that is not under records management cannot be frozen.";
            err_result[0x23e2] = "Only record folders can be created under a record series.";
            err_result[0x23e3] = "The current file area cannot be used as an accession location.";
            err_result[0x23e4] = "Invalid record retention duration.";
            err_result[0x23e5] = "The record or record folder has already been cutoff.";
            err_result[0x23e6] = "The record or record folder has already been closed.";
            err_result[0x23e7] = "The record or record folder cannot be re-opened at this point.";
            err_result[0x23e8] = "The record or record folder is not eligible for cutoff.";
            err_result[0x23e9] = "The record or record folder cannot be uncutoff at this point.";
            // The calendar-cycle, records-location, cutoff-criterion, event-definition and
            // schedule messages run from 0x23EA (9194) to 0x23F8 (9208). Most subjects come in a
            // fixed order of three: not found, name already in use, and cannot delete because it
            // is in use. For example, 0x23EA, 0x23EB and 0x23EC (9194–9196) are the three
            // calendar-cycle codes.
            err_result[0x23ea] = "Calendar cycle not found.";
            err_result[0x23eb] = "Calendar cycle code is already in use.";
            err_result[0x23ec] = "Cannot delete or modify the calendar cycle because it is currently referenced by a records management object.";
            err_result[0x23ed] = "Records location does not exist.";
            err_result[0x23ee] = "Records location name is already in use.";
            err_result[0x23ef] = "Cannot delete the records location because it is currently in use.";
            err_result[0x23f0] = "Cutoff criterion not found.";
            err_result[0x23f1] = "Cutoff criterion name is already in use.";
            err_result[0x23f2] = "Cannot delete or modify the cutoff criterion because it is currently in use.";
            err_result[0x23f3] = "Event definition not found.";
            err_result[0x23f4] = "Event definition name already in use.";
            err_result[0x23f5] = "Cannot delete the event definition because it is currently in use.";
            err_result[0x23f6] = "Retention/disposition schedule not found.";
            err_result[0x23f7] = "Retention/disposition schedule name already in use.";
            err_result[0x23f8] = "Cannot delete or modify the retention/disposition schedule because it is currently in use.";
            err_result[0x23f9] = "The records transfer definition cannot be found.";
            err_result[0x23fa] = "Alternate retention/disposition schedules cannot themselves specify an alternate retention schedule.";
            err_result[0x23fb] = "A retention/disposition schedule cannot specify itself as its own alternate schedule.";
            err_result[0x23fc] = "Cannot delete object that is still in use.";
            err_result[0x23fd] = "The requested link type is built-in and cannot be modified or deleted.";
            err_result[0x23fe] = "The requested Obnevio external table name is taken.";
            err_result[0x23ff] = "A retention schedule that requires records to be superseded does not support a retention period or transfers.";
            // From here the high byte of the key changes: 0x2400 is 9216 in decimal, 0x2328 plus
            // 216. The first block still counts up without a break past this point, so the change
            // in the hexadecimal prefix does not start a new group.
            err_result[0x2400] = "Only the latest version of a document can be revised.";
            err_result[0x2401] = "A trustee cannot delete itself.";
            err_result[0x2402] = "The requested user area cannot be found.";
            err_result[0x2403] = "Invalid external database table name.";
            // 0x2404 (9220) states the name rule: at most 63 characters, using only letters,
            // digits or underscores. This table only holds the wording and does not check any name
            // against that rule, so the limit in the text has to be kept in step with whatever
            // check raises the code.
            err_result[0x2404] = "Invalid Obnevio external table name. The maximum length of the name should not exceed 63 characters and should contain only letters (a-z/A-Z), numbers or underscores.";
            err_result[0x2405] = "Invalid external database name.";
            err_result[0x2406] = "Invalid external database schema name.";
            err_result[0x2407] = "Retention schedule is invalid.";
            err_result[0x2408] = "A final disposition location is not permitted on this retention schedule.";
            err_result[0x2409] = "Invalid external database server name.";
            err_result[0x240a] = "External database identifier is invalid; must be a valid ASCII string.";
            err_result[0x240b] = "Unable to locate the specified external database table.";
            err_result[0x240c] = "Cutoff criterion is invalid.";
            err_result[0x240d] = "Unknown Obnevio external table name.";
            err_result[0x240e] = "A trustee cannot disable itself.";
            err_result[0x240f] = "The password specified is invalid.";
            err_result[0x2410] = "Cannot move or rename a checked out document or a folder which has a checked out document in its tree.";
            err_result[0x2411] = "An event could not be unset because it could not be found or the folder is not in a state where events may be unset.";
            err_result[0x2412] = "Filing date cannot be changed after cutoff.";
            err_result[0x2413] = "Cannot link an entry to itself.";
            err_result[0x2414] = "Creating a search catalog failed.";
            err_result[0x2415] = "Could not enable audit log.";
            err_result[0x2416] = "The specified account is of the wrong type.";
            err_result[0x2417] = "Invalid search. Full-text searches must contain some non-wildcard characters.";
            err_result[0x2418] = "Entry lock not found.";
            err_result[0x2419] = "Shortcuts cannot be locked.";
            err_result[0x241a] = "Record series with the same code already exists.";
            err_result[0x241b] = "Invalid access right.";
            err_result[0x241c] = "Cannot set the current user account to have read-only access.";
            err_result[0x241d] = "The search parameter is invalid.";
            err_result[0x241e] = "Operation not allowed, because performing it would cause the entry to become hidden from you.";
            err_result[0x241f] = "The fields cannot be merged because one or more entries have values for both fields.";
            err_result[0x2420] = "This field cannot be converted to hold single values because one or more entries exist with multiple values.";
            err_result[0x2421] = "The search parameter is out of range.";
            err_result[0x2422] = "One or more entries in the recycle bin have field values that do not satisfy the constraint on the field.";
            err_result[0x2423] = "A field is included in the template more than once.";
            err_result[0x2424] = "The bitmap data exceeds the maximum size.";
            err_result[0x2425] = "Export event reported with an invalid event type.";
            err_result[0x2426] = "BLOB field types and values are not supported in LFQL.";
            err_result[0x2427] = "Invalid filter expression: error in syntax.";
            err_result[0x2428] = "Invalid filter expression: input data type is incorrect for expression.";
            err_result[0x2429] = "Invalid filter expression: missing characters or bad format.";
            err_result[0x242a] = "Invalid filter expression: field does not exist.";
            err_result[0x242b] = "The number of pages in the repository has exceeded the licensed page limit.";
            err_result[0x242c] = "Error while constructing audit log: file I/O error or corrupted audit log.";
            err_result[0x242d] = "Failed to initialize the tokenizer. Context hits are not generated.";
            err_result[0x242e] = "The volume cannot be detached to a legacy format.";
            err_result[0x242f] = "Cannot copy and paste a record series.";
            err_result[0x2430] = "Fixed path for a volume must either be empty or contain a valid VOLUME.ID file and may not be a subdirectory of the current fixed path.";
            err_result[0x2431] = "There was an error decompressing the briefcase. The briefcase file may be corrupt, the disk may be out of space, or another I/O error occurred.";
            err_result[0x2432] = "The audit log could not be moved.";
            err_result[0x2433] = "Only the first approximately 2000 context hits of an entry are available.";
            err_result[0x2434] = "The search term exceeds the maximum length.";
            err_result[0x2435] = "The search term you have entered is too complex to process. Please rewrite the search term and break it up into smaller search terms.";
            // The encryption, hashing and key codes run from 0x2436 (9270) to 0x2445 (9285).
            // 0x2429 style query-filter codes sit just before them. 0x24C4 (9412) and 0x2529
            // (9513) add more cryptographic failures much later, so crypto errors are not limited
            // to this run.
            err_result[0x2436] = "Encryption failed.";
            err_result[0x2437] = "Failed to obtain a cryptographic service provider (CSP).";
            err_result[0x2438] = "Failed to prepare the hashing algorithm.";
            err_result[0x2439] = "Failed to hash the password.";
            err_result[0x243a] = "Failed to generate the encryption key.";
            err_result[0x243b] = "Cannot encrypt or compress a logical volume.";
            err_result[0x243c] = "Cannot compress or encrypt a physical volume linked to a logical volume if it is still active.";
            err_result[0x243d] = "The file is unavailable because the volume is currently secured. An administrator must unlock the secured volume to make the contents viewable.";
            err_result[0x243e] = "The volume is not encrypted.";
            err_result[0x243f] = "Failed to write repository encryption key to disk.";
            err_result[0x2440] = "Failed to write volume encryption key to disk.";
            err_result[0x2441] = "Calendar cycle period not found.";
            err_result[0x2442] = "Encryption key not found.";
            err_result[0x2443] = "Error reading encryption key configuration.";
            err_result[0x2444] = "A private annotation has been skipped on import because it does not belong to a trustee present in this repository.";
            err_result[0x2445] = "Decryption failed.";
            err_result[0x2446] = "Compressed file data is invalid or corrupt and cannot be decompressed.";
            err_result[0x2447] = "Error compressing file.";
            // 0x2448–0x2451 (9288–9297) and later 0x24EC (9452) start with a short sentence giving
            // the cause, then repeat the same long paragraph of catalog guidance word for word.
            // Only the first sentence tells these codes apart. Any change to the shared paragraph
            // has to be made in each string separately, because they are independent literals.
            err_result[0x2448] = "This repository does not have an associated catalog. Until a catalog is attached or created, you will not be able to run full text searches on the repository or index your documents. You may attach the associated catalog or create a new one through the Index node in the Obnevio Administration Console. If you create a new catalog, you will need to reindex your repository.";
            err_result[0x2449] = "You have registered your repository, but the search catalog could not be attached. You may attach the catalog at a later time. Until a catalog is attached or created, you will not be able to run full text searches on the repository or index your documents. You may attach the associated catalog or create a new one through the Index node in the Obnevio Administration Console. If you create a new catalog, you will need to reindex your repository.";
            err_result[0x244a] = "The repository cannot be unregistered because the search catalog could not be detached.";
            err_result[0x244b] = "The search engine is currently offline and cannot process full text search requests. Please contact your Obnevio administrator to start the search engine.";
            err_result[0x244c] = "The search engine is currently offline and cannot process any indexing requests. Please contact your Obnevio administrator to start the search engine.";
            err_result[0x244d] = "You cannot configure search catalog settings while the search engine is offline. Please contact your Obnevio administrator to start the search engine.";
            err_result[0x244e] = "You cannot perform full text searches in a repository with no search catalog. Until a catalog is attached or created, you will not be able to run full text searches on the repository or index your documents. You may attach the associated catalog or create a new one through the Index node in the Obnevio Administration Console. If you create a new catalog, you will need to reindex your repository.";
            err_result[0x244f] = "You cannot index a repository with no search catalog. Until a catalog is attached or created, you will not be able to run full text searches on the repository or index your documents. You may attach the associated catalog or create a new one through the Index node in the Obnevio Administration Console. If you create a new catalog, you will need to reindex your repository.";
            err_result[0x2450] = "You cannot configure stop words in a repository with no search catalog. Until a catalog is attached or created, you will not be able to run full text searches on the repository or index your documents. You may attach the associated catalog or create a new one through the Index node in the Obnevio Administration Console. If you create a new catalog, you will need to reindex your repository.";
            err_result[0x2451] = "The repository has been successfully attached but no search index catalog was detected. Until a catalog is attached or created, you will not be able to run full text searches on the repository or index your documents. You may attach the associated catalog or create a new one through the Index node in the Obnevio Administration Console. If you create a new catalog, you will need to reindex your repository.";
            // The locale, time-zone and formatting codes run from 0x2452 (9298) to 0x245A (9306).
            // Two of them ask the reader to check a pattern for syntax errors, which points at the
            // pattern string that was supplied rather than at the server setup.
            err_result[0x2452] = "The locale name is not valid or the locale data could not be loaded.";
            err_result[0x2453] = "The time zone name is not valid or the time zone data could not be loaded.";
            err_result[0x2454] = "Time zone conversion operation failed with an error.";
            err_result[0x2455] = "Loading the date or time pattern for the current locale failed.";
            err_result[0x2456] = "Setting the date or time pattern to the supplied string failed; check the pattern for syntax errors.";
            err_result[0x2457] = "Loading a number or currency pattern for the current locale failed.";
            err_result[0x2458] = "Setting a number or currency pattern for the current locale failed; check the pattern for syntax errors.";
            err_result[0x2459] = "Formatting a date or time using locale-sensitive settings failed.";
            err_result[0x245a] = "Formatting a number, percentage or currency value using locale-sensitive settings failed.";
            // The SQL-style query-validation messages run from 0x245B (9307) to 0x2461 (9313).
            // 0x245F (9311) about audit-log compression sits in the middle of that run, so numeric
            // position alone does not tell a query error from other errors here.
            err_result[0x245b] = "Only one expression can be specified in the SELECT list when the subquery is not introduced with the EXISTS operator.";
            err_result[0x245c] = "Each GROUP BY expression must contain at least one column that is not an outer reference.";
            err_result[0x245d] = "A column is invalid in the select list because it is not contained in either an aggregate function or the GROUP BY clause.";
            err_result[0x245e] = "A column is invalid in the ORDER BY clause because it is not contained in either an aggregate function or the GROUP BY clause.";
            err_result[0x245f] = "Compressing an archived audit log file failed.";
            err_result[0x2460] = "A column reference is invalid in the HAVING clause because it is not contained in either an aggregate function or the GROUP BY clause.";
            err_result[0x2461] = "An aggregate may not appear in the WHERE clause unless it is in a subquery contained in a HAVING clause or a SELECT list, and the column being aggregated is an outer reference.";
            err_result[0x2462] = "Database error: conversion failed.";
            err_result[0x2463] = "Conversion failed.";
            // The header and format checks for encrypted files run from 0x2464 to 0x2466
            // (9316–9318), and those for compressed files from 0x2467 to 0x2469 (9319–9321). The
            // two sets match one to one, so handling written for one kind of file can be mirrored
            // for the other by adding 3 to the code.
            err_result[0x2464] = "Invalid encryption header.";
            err_result[0x2465] = "The encrypted file uses an unsupported version format.";
            err_result[0x2466] = "The encrypted file is corrupt.";
            err_result[0x2467] = "Invalid compression header.";
            err_result[0x2468] = "The compressed file uses an unsupported version format.";
            err_result[0x2469] = "The compressed file is corrupt and cannot be decompressed.";
            err_result[0x246a] = "Invalid conversion format specified in the TO_CHAR() function.";
            err_result[0x246b] = "The conversion format specified in the TO_CHAR() function can only be used in the SELECT clause.";
            err_result[0x246c] = "The conversion format specified in the TO_CHAR() function can only be used with the DATE, TIME, DATETIME and NUMBER types.";
            err_result[0x246d] = "The CONTAINS expression may only appear in the WHERE clause.";
            err_result[0x246e] = "Only one CONTAINS expression may appear in the WHERE clause.";
            err_result[0x246f] = "The TO_LOCAL_TIME() and the TO_UTC_TIME() LFQL functions can only be used with DATETIME literals if the DBMS type is MSSQL.";
            err_result[0x2470] = "The named user database could not be found or was not opened correctly.";
            err_result[0x2471] = "The named user was not found.";
            err_result[0x2472] = "The named device was not found.";
            err_result[0x2473] = "This operation is available only on Avante licensed systems.";
            err_result[0x2474] = "Invalid device ID provided.";
            err_result[0x2475] = "The number of registered retrieval named users has reached its licensed limit.";
            err_result[0x2476] = "The number of registered named users has reached its licensed limit.";
            err_result[0x2477] = "Initializing the named user database failed.";
            err_result[0x2478] = "Users cannot log in at this time because an administrative lockout is in effect.";
            err_result[0x2479] = "The field constraint has a syntax error or is invalid.";
            err_result[0x247a] = "The version label is already in use within this version history.";
            err_result[0x247b] = "Too many redactions; no more redactions can be drawn on this page because of memory or built-in limits.";
            err_result[0x247c] = "Failed to create a LFS helper process.";
            err_result[0x247d] = "A record series' parent must not contain a record folder.";
            err_result[0x247e] = "Record series may contain either other record series or record folders, but not both.";
            err_result[0x247f] = "Error moving volume contents because of an I/O error.";
            err_result[0x2480] = "Specified object type not recognized.";
            err_result[0x2481] = "Unique codes are required for record series with the same parent series or folder.";
            err_result[0x2482] = "The requested custom audit reason could not be found.";
            err_result[0x2483] = "The audit record data exceeds the size limit.";
            err_result[0x2484] = "The selected field type and format settings are incompatible.";
            // No values are assigned to 0x2485 (9349) or 0x2486 (9350), between 0x2484 (9348) and
            // 0x2487 (9351). Those two codes come back as missing from the returned dictionary.
            err_result[0x2487] = "The number of registered retrieval repository named users has reached its licensed limit.";
            err_result[0x2488] = "The number of registered repository named users has reached its licensed limit.";
            err_result[0x2489] = "Invalid thumbnail format. The dimension of the image must be within 112x112 pixels.";
            err_result[0x248a] = "The maximum number of errors has been reached for this operation.";
            // The LDAP codes are 0x248B–0x248D (9355–9357). They cover credentials, profile lookup
            // and query failures separately, so a caller can tell a rejected log-in from an
            // unreachable or failing directory query by the key alone.
            err_result[0x248b] = "The LDAP credentials provided could not be authenticated.";
            err_result[0x248c] = "LDAP server profile not found.";
            err_result[0x248d] = "LDAP query could not be completed.";
            err_result[0x248e] = "Unable to move annotations of that type.";
            err_result[0x248f] = "Alternative edoc not found.";
            err_result[0x2490] = "Fail to create an alternative edoc.";
            err_result[0x2491] = "Invalid name for an alternative edoc.";
            err_result[0x2492] = "Cannot encrypt or compress a volume when it is exported in place.";
            err_result[0x2493] = "The volume is unavailable because it is currently secured. An administrator";
            err_result[0x2494] = "The full text search request has timed out. Please try again and resubmit your search.";
            err_result[0x2495] = "Entry in recycle bin.";
            err_result[0x2496] = "The record can only be uncutoff by removing the link that triggers the cutoff.";
            err_result[0x2497] = "The dynamic field definition you specified could not be found.";
            err_result[0x2498] = "The dynamic field definition is not correctly formed.";
            err_result[0x2499] = "The dynamic field definition makes reference to a field that is not in the template.";
            err_result[0x249a] = "A dynamic field definition that uses simple binding can only reference a parent field that also uses simple binding. The parent field must be present in the same external table but use a different column from that table.";
            err_result[0x249b] = "The dynamic field definitions in the template have field references that form a dependency loop.";
            // The three stream codes 0x249C–0x249E (9372–9374) share a fixed prefix ending in a
            // colon. Keep that prefix if the wording is edited, because text-based filtering on
            // the prefix would otherwise stop matching.
            err_result[0x249c] = "Obnevio Query Stream: Incompatible stream.";
            err_result[0x249d] = "Obnevio Query Stream: No more data.";
            err_result[0x249e] = "Obnevio Query Stream: Invalid Query.";
            err_result[0x249f] = "Review cycle not found.";
            err_result[0x24a0] = "The repository cannot be unmounted because there are one or more open sessions.";
            err_result[0x24a1] = "The specified volume path is not empty.  It may be in use by another volume.";
            err_result[0x24a2] = "Insufficient information to calculate the disposition eligibility date.";
            err_result[0x24a3] = "Invalid cutoff criteria to calculate the disposition eligibility date.";
            err_result[0x24a4] = "Insufficient information to calculate the cutoff eligibility date.";
            err_result[0x24a5] = "Invalid cutoff criteria to calculate the cutoff eligibility date.";
            err_result[0x24a6] = "Cutoff criteria cannot be changed after cutoff.";
            err_result[0x24a7] = "This operation can only be performed on a single record folder.";
            err_result[0x24a8] = "This operation requires subfolder recursion.";
            err_result[0x24a9] = "Email server profile not found.";
            err_result[0x24aa] = "A final disposition type of destruction cannot be assigned to a records management object that is marked for transfer or accession to NARA.";
            // The email-sending codes run from 0x24AB (9387) to 0x24AE (9390). 0x24A9 (9385)
            // covers a missing email server profile just before them. The web API region repeats
            // the topic with 0x26B5, 0x26B6 and 0x26B9 (9909, 9910, 9913), which carry a [1]
            // marker for the affected address or server.
            err_result[0x24ab] = "Could not start email sender.";
            err_result[0x24ac] = "Error communicating with email sender.";
            err_result[0x24ad] = "Error reading from email sender.";
            err_result[0x24ae] = "Could not send email.";
            err_result[0x24af] = "The specified password contains invalid characters.";
            err_result[0x24b0] = "Audit log not found.";
            err_result[0x24b1] = "Detected a corrupt audit log.";
            err_result[0x24b2] = "The dynamic field definition is currently in use and must be unassigned before it can be deleted.";
            err_result[0x24b3] = "A simple dynamic field definition must have an external table specified.";
            err_result[0x24b4] = "A simple dynamic field definition must have an external column specified.";
            err_result[0x24b5] = "Validation cannot be completed for dynamic field definitions with more than one query.";
            err_result[0x24b6] = "All dynamic field definition queries must have a condition defined, except for the default query.";
            err_result[0x24b7] = "The dynamic field query condition is not correctly formed.";
            err_result[0x24b8] = "All dynamic field definition queries must have the query text defined.";
            err_result[0x24b9] = "The dynamic field query is not correctly formed.";
            err_result[0x24ba] = "The default dynamic field query may not have a query condition or require a value.";
            err_result[0x24bb] = "This function is only available for full-text search within a document.";
            err_result[0x24bc] = "A bind variable type cannot be resolved.";
            err_result[0x24bd] = "Invalid search collation rule.";
            err_result[0x24be] = "Search collation rule is supported with Oracle 10g or higher.";
            err_result[0x24bf] = "The briefcase is encrypted. A password is required to import it.";
            err_result[0x24c0] = "The full text search statement is empty.";
            err_result[0x24c1] = "Failed to initialize the external table.";
            err_result[0x24c2] = "Invalid LFQL collation rule.";
            err_result[0x24c3] = "LFQL collation rule is supported with Oracle 10g or higher.";
            err_result[0x24c4] = "A cryptographic function either failed or was not available.";
            err_result[0x24c5] = "The DBMS of this repository does not support the use of the LIMIT and the OFFSET keywords.";
            err_result[0x24c6] = "Unknown LFLIST table.";
            err_result[0x24c7] = "LFLIST table: Invalid access right.";
            err_result[0x24c8] = "Signature not found.";
            err_result[0x24c9] = "Unable to register an external table that contains an invalid column type.";
            err_result[0x24ca] = "Certificate not found.";
            err_result[0x24cb] = "Invalid certificate thumbprint.";
            err_result[0x24cc] = "The Obnevio query you have entered is too complex to process. Please rewrite the query.";
            err_result[0x24cd] = "Invalid search catalog status.";
            err_result[0x24ce] = "The SQL column type is not supported in LFQL.";
            err_result[0x24cf] = "The specified security classification level was not found.";
            err_result[0x24d0] = "Cannot file an entry with a higher security classification level in a folder of a lower classification level.";
            err_result[0x24d1] = "The specified discussion alert template was not found.";
            err_result[0x24d2] = "The specified comment template was not found.";
            err_result[0x24d3] = "The specified discussion was not found.";
            err_result[0x24d4] = "The specified topic was not found.";
            err_result[0x24d5] = "The specified comment was not found.";
            err_result[0x24d6] = "The specified discussion watch was not found.";
            err_result[0x24d7] = "The specified topic watch was not found.";
            err_result[0x24d8] = "The signature could not be deleted because there are countersignatures that depend on it.";
            err_result[0x24d9] = "Unknown XML property encountered.";
            err_result[0x24da] = "An error was encountered in the XML signature library.";
            err_result[0x24db] = "An invalid certificate was specified.";
            err_result[0x24dc] = "An invalid signing key was specified.";
            err_result[0x24dd] = "ORDER BY items must appear in the select list if SELECT DISTINCT is specified.";
            err_result[0x24de] = "The specified certificate could not be trusted.";
            err_result[0x24df] = "The text, ntext, and image data types cannot be sorted.";
            err_result[0x24e0] = "The ASN.1 encoder encountered an error.";
            err_result[0x24e1] = "The ASN.1 decoder encountered an error.";
            // The TSA timestamp codes are 0x24E2–0x24E4 (9442–9444). A separate time-stamp run
            // follows at 0x24F9–0x24FF (9465–9471), and 0x2501–0x2502 (9473–9474) cover validation
            // of the timestamp itself. All three runs need to be handled together for complete
            // time-stamp error handling.
            err_result[0x24e2] = "Failed to issue a timestamp request to the TSA.";
            err_result[0x24e3] = "Received an invalid response from the TSA.";
            err_result[0x24e4] = "The digital timestamp request was rejected by the TSA.";
            err_result[0x24e5] = "Search plan not found.";
            err_result[0x24e6] = "Search plan build failed: Invalid search syntax.";
            err_result[0x24e7] = "Search plan build failed: Search syntax does not contain any hint.";
            err_result[0x24e8] = "The SQL data type of a column is not supported by the ODBC driver. Please check the event viewer on the Obnevio Server machine for more information.";
            err_result[0x24e9] = "The SQL data type of a column in the external table is not supported.";
            err_result[0x24ea] = "Only full-text searches can be used with the WITHIN operator.";
            err_result[0x24eb] = "The search catalog could not be created or it failed to start. Please check the Windows Application event log for details.";
            err_result[0x24ec] = "The repository has been successfully attached but the search index catalog needs to be upgraded. Please run the Full-Text Search Catalog Upgrade Wizard to update it. Until a catalog is attached or created, you will not be able to run full text searches on the repository or index your documents. You may attach the associated catalog or create a new one through the Index node in the Obnevio Administration Console. If you create a new catalog, you will need to reindex your repository.";
            err_result[0x24ed] = "An audited event cannot be completed while the auditor is locked down.";
            err_result[0x24ee] = "The connection string is incompatible with the DBMS type of the repository.";
            err_result[0x24ef] = "Failed to set up the dynamic fields due to a type conflict. The type of the field and the type of the SQL column must be compatible.";
            err_result[0x24f0] = "Failed to set up the dynamic fields as specified.";
            err_result[0x24f1] = "Unknown Obnevio external table column name.";
            err_result[0x24f2] = "Failed to connect to the LFS helper process.";
            err_result[0x24f3] = "LFS helper process returns invalid result.";
            err_result[0x24f4] = "The LFS helper executable file is not found.";
            err_result[0x24f5] = "Failed to start the LFS helper process.";
            err_result[0x24f6] = "The access control list (ACL) could not be modified because the size would exceed the 64 KB limit.";
            err_result[0x24f7] = "Failed to create a record series with an empty series code. The repository option \"Require unique series code\" is set to true.";
            err_result[0x24f8] = "This catalog is from an earlier version of Obnevio, and is not compatible with this version. You will need to create a new catalog and reindex your repository.";
            err_result[0x24f9] = "The time-stamp request could not be processed.";
            err_result[0x24fa] = "The time-stamp authority is disabled.";
            err_result[0x24fb] = "The time-stamping library could not be loaded.";
            err_result[0x24fc] = "The time-stamp authority profile was not found.";
            err_result[0x24fd] = "Error removing the time-stamp authority profile.";
            err_result[0x24fe] = "Error storing the time-stamp authority profile.";
            err_result[0x24ff] = "Error reading the time-stamp authority profiles from the registry.";
            err_result[0x2500] = "The search engine encountered an error when parsing the full text search query.";
            err_result[0x2501] = "The digital time-stamp cannot guarantee that this data existed prior to the specified cutoff time.";
            err_result[0x2502] = "The time-stamp has an invalid signature.";
            err_result[0x2503] = "Error reading search catalog name or UUID.";
            err_result[0x2504] = "Error reading search engine's URL.";
            err_result[0x2505] = "Error reading search engine's port.";
            err_result[0x2506] = "Error reading search catalog's path.";
            err_result[0x2507] = "Error connecting to the search engine. Either the search engine is offline or the search engine connection settings are misconfigured. Please contact your Obnevio administrator.";
            err_result[0x2508] = "The review setting for vital records was not found.";
            err_result[0x2509] = "The review interval unit was not found.";
            err_result[0x250a] = "Invalid review interval. The interval length must be greater than 0 and the interval unit must be defined. ";
            err_result[0x250b] = "The review interval unit is missing.";
            err_result[0x250c] = "Vital records can only be reviewed by a calendar cycle or by a time interval.";
            err_result[0x250d] = "Invalid stop word found in the stop word list.";
            // The catalog-attach and catalog-start failures are spread from 0x250E (9486) to
            // 0x2519 (9497). 0x2511 (9489) and 0x2519 (9497) both report a duplicate catalog with
            // different wording, so callers looking for that case should test both keys.
            err_result[0x250e] = "Failed to attach a search catalog.";
            err_result[0x250f] = "Counter-signing is only allowed for signatures on the same document.";
            err_result[0x2510] = "The latest version of a version-controlled document cannot be deleted.";
            err_result[0x2511] = "Failed to create a search catalog. A duplicate search catalog was found for the search engine.";
            err_result[0x2512] = "The search catalog failed to start. One or more required index files are missing.";
            err_result[0x2513] = "The search catalog is in read-only mode. Full-text search is available, but indexing and stop word updating are disabled.";
            err_result[0x2514] = "The search catalog failed to start. The search catalog failed to log in to the repository due to an invalid username or password.";
            err_result[0x2515] = "The search catalog failed to start. The catalog settings are mis-configured.";
            err_result[0x2516] = "Failed to attach a search catalog. CatalogConfig.xml is missing.";
            err_result[0x2517] = "Failed to attach a search catalog. CatalogConfig.xml is invalid.";
            err_result[0x2518] = "This field definition cannot be changed because one or more entries exist with values in the version history.";
            err_result[0x2519] = "A duplicated catalog is found in the search engine.";
            err_result[0x251a] = "Failed to find the full-text search session. The connection to the search engine might have been reset.";
            err_result[0x251b] = "Failed to cutoff the record or the record folder. One or more required records are checked out.";
            err_result[0x251c] = "Failed to close the record folder. One or more required records are checked out.";
            err_result[0x251d] = "The cutoff triggered by entry link creation failed because the record is checked out.";
            err_result[0x251e] = "The cutoff triggered by disposition action failed because the record is checked out.";
            err_result[0x251f] = "Failed to create a new thread to handle the request.";
            err_result[0x2520] = "The number of registered restricted named users has reached its licensed limit.";
            err_result[0x2521] = "The number of registered restricted repository named users has reached its licensed limit.";
            err_result[0x2522] = "The specified journal was not found.";
            err_result[0x2523] = "The specified business process was not found.";
            err_result[0x2524] = "The specified business process instance was not found.";
            err_result[0x2525] = "The specified document or document version has signatures that depend on it.";
            err_result[0x2526] = "The operation was canceled by another session.";
            err_result[0x2527] = "The requested field type change would result in data loss.";
            err_result[0x2528] = "Some field values could not be reverted due to incompatibilities with the current field definitions.";
            err_result[0x2529] = "Decrypted data failed to authenticate. Either the key is incorrect or the ciphertext has been altered.";
            err_result[0x252a] = "Volume file filter has been utilized prior to initialization.";
            err_result[0x252b] = "Invalid crypto algorithm has been specified.";
            err_result[0x252c] = "The search that you have submitted is defined too broadly.  Please refine your search by adding more terms in the search pane and selecting specific values for each of those terms.";
            err_result[0x252d] = "Volume encryption requires Windows Vista/2008 SP1 or higher.";
            err_result[0x252e] = "The number of entry locks for the repository has exceeded the maximum value.";
            err_result[0x252f] = "The requested operation is only supported for indexed template fields. The chosen field is not indexed or not indexable.";
            // 0x2530 (9520) and 0x2531 (9521) separate "no licence allocated" from "the licence
            // does not allow this session type". These add to the earlier limit codes
            // 0x2345–0x2348 and 0x2520–0x2521. Licensing problems are therefore spread across
            // several separate runs.
            err_result[0x2530] = "No license has been allocated for this user.";
            err_result[0x2531] = "The license allocated for this user does not allow for the requested session type.";
            err_result[0x2532] = "The requested operation could not proceed because the target volume's configured size limit has been reached.";
            err_result[0x2533] = "The repository cannot be mounted at the current time because it is being upgraded. Please wait until the upgrade completes.";
            err_result[0x2534] = "Search catalog .IDX files already exist at the chosen location. Please delete them before creating the catalog, or attach the catalog instead if you want to keep the .IDX files.";
            err_result[0x2535] = "The tenant cannot be deleted because it is not empty. Please remove all assigned named users, repositories, and tenant admins before deleting the tenant.";
            err_result[0x2536] = "The repository cannot be mounted at the current time because it is being mounted or unmounted. Please wait until the current operation completes.";
            err_result[0x2537] = "The result of the operation cannot be retrieved because the operation has not finished.";
            err_result[0x2538] = "Cannot connect to the Obnevio Directory Server.";
            // Several strings from 0x2539 (9529) to the end of this block end with a space after
            // the final period. The dictionary keeps each string exactly as written, so code that
            // compares message text has to include that trailing space or trim both sides first.
            err_result[0x2539] = "Cannot verify the license file. The server will shut down in one hour. Logging in with a Obnevio Directory Server token will not be allowed. ";
            err_result[0x253a] = "Received an invalid or untrusted SAML token. ";
            err_result[0x253b] = "Full text searches in the recycle bin are not supported. ";
            err_result[0x253c] = "The search type is not supported when searching in the recycle bin. ";
            err_result[0x253d] = "The search type is only supported when searching in the recycle bin. ";
            err_result[0x253e] = "Received SAML token is either expired or cannot be used at current time. ";
            // 0x253F (9535) is the last key of the first block. Decimal codes from 9536 up to 9899
            // are not present, so any code in that gap will fail a lookup.
            err_result[0x253f] = "Cannot encrypt an encrypted volume. ";


            #region webapi errors 
            // This region covers 0x26AC (9900) to 0x26BF (9919), with 0x26AE (9902) left out. Most
            // messages here carry [1] and sometimes [2] markers for values that belong to one
            // specific failure. The markers are stored as written and are not replaced, so a
            // caller that has the matching values must put them in itself.
            err_result[0x26ac] = "[1] entries have field values that do not satisfy the constraint on the field, beginning with \"[2]\".";
            err_result[0x26ad] = "The following entry has a field value that that does not satisfy the constraint on the field: \"[1]\".";
            // 0x26AF (9903) follows 0x26AD (9901) directly, because 0x26AE (9902) has no entry. A
            // lookup of 9902 returns nothing.
            err_result[0x26af] = "Constraint violation on the field \"[1]\" ([2]).";
            err_result[0x26b0] = "\"[1]\" is not a recognized LFQL table.";
            err_result[0x26b1] = "\"[1]\" is not a recognized LFQL column.";
            err_result[0x26b2] = "\"[1]\" is not a recognized LFQL external table.";
            err_result[0x26b3] = "Insufficient privileges to perform aggregation on the columns \"[1]\".";
            err_result[0x26b4] = "Volume \"[1]\" is read-only.";
            err_result[0x26b5] = "Could not send email \"[1]\".";
            err_result[0x26b6] = "The certificate used by the mail server is not a trusted certificate.";
            err_result[0x26b7] = "Dynamic field validation failed on field \"[1]\".";
            err_result[0x26b8] = "No column was specified for column \"[1]\" of \"[2]\".";
            err_result[0x26b9] = "Could not connect to email server \"[1]\".";
            err_result[0x26ba] = "The name \"[1]\" needs to be in double quotes because it contains special characters.";
            err_result[0x26bb] = "The identifier \"[1]\" is invalid.";
            err_result[0x26bc] = "The width of dynamic field \"[1]\" needs to be \"[2]\" to be assigned the specified column.";
            err_result[0x26bd] = "\"[1]\" is an invalid stop word.";
            // The message holds two markers: [1] for where the error was met and [2] for the
            // underlying error text. Any replacement done by the caller has to handle both. If
            // only [1] is replaced, the literal [2] stays in the shown text.
            err_result[0x26be] = "Cutoff operation aborted. Error encountered at \"[1]\". Error: \"[2]\".";
            err_result[0x26bf] = "IDX files for the search catalog \"[1]\" are in use by another application. Stop that application before altering this search catalog.";
            #endregion 

            // The client-side codes start at 0x300 (768) and end at 0x5A2 (1442), far below the
            // first block's 9000. Within this table, a key below 0x2328 therefore always comes
            // from this client list. A key from 0x26AC upward comes from the web API region.
            err_result[0x300] = "Unknown error.";
            // The object-lifecycle rules run from 0x303 to 0x30A (771–778). They cover needing a
            // connection set, being identified, being locked before changes, and not calling
            // Create on an object that already exists. 0x308 (776) has no entry.
            err_result[0x303] = "The object must have its connection set before it can be used.";
            err_result[0x304] = "The object is not identified, and cannot be locked or read from.";
            err_result[0x305] = "The object must be locked before it can be modified.";
            err_result[0x306] = "This server does not support the requested property.";
            err_result[0x307] = "Create cannot be called on an object that already exists in the database.";
            err_result[0x309] = "The properties of an existing connection cannot be changed.";
            err_result[0x30a] = "This method can only be called on the current connection.";
            err_result[0x30b] = "Received unexpected null value.";
            err_result[0x30c] = "No response received from the server.";
            err_result[0x30d] = "Received bad response from the server.";
            err_result[0x30e] = "Invalid host name.";
            err_result[0x30f] = "Repository names can only contain alphanumeric characters and dashes ('-').";
            err_result[0x310] = "Operation timed out.";
            // 0x311 (785) is stored exactly as written. Its text differs in punctuation from its
            // neighbours, so text comparisons must match it exactly rather than assume every
            // message ends the same way.
            err_result[0x311] = "Invalid Request";
            err_result[0x312] = "Action not permitted by server.";
            err_result[0x314] = "Invalid server name.";
            err_result[0x315] = "Invalid object name.";
            err_result[0x316] = "Invalid connection.";
            err_result[0x317] = "Invalid stream.";
            err_result[0x318] = "Invalid stream state.";
            // 0x319 (793) reports a WinHTTP start-up failure, and 0x31A (794) has no entry. The
            // connection-related codes 0x30C–0x31D (780–797) cover the path from host name to
            // server response, with one key for each step that can fail.
            err_result[0x319] = "Error initializing WinHTTP.";
            err_result[0x31b] = "Received invalid XML response from the server.";
            err_result[0x31c] = "Invalid database object.";
            err_result[0x31d] = "Could not connect to the Obnevio Server.";
            err_result[0x31e] = "The ICU module failed to initialize.";
            err_result[0x31f] = "The preconditions on the HTTP request failed to be satisfied.";
            err_result[0x320] = "The Obnevio Server is an unsupported version.";
            err_result[0x321] = "This command can only be performed on objects in the same repository.";
            // Field-lookup failures are 0x330 (816) and 0x331 (817). 0x331 is the narrower case
            // where the field exists but not in the given template. Both are separate from the
            // server-side 0x2338 (9016), which combines the two causes in a single message.
            err_result[0x330] = "The field value could not be retrieved because the specified field does not exist.";
            err_result[0x331] = "The field value could not be retrieved because the specified field does not exist in that template.";
            err_result[0x334] = "This field does not allow multiple values.";
            err_result[0x335] = "At least two fields must be specified";
            err_result[0x340] = "Page does not contain text data.";
            err_result[0x341] = "Page does not contain image data.";
            err_result[0x342] = "Document does not contain an electronic document.";
            err_result[0x343] = "Annotation does not contain attachment data.";
            err_result[0x351] = "The Volume must have its Fixed or RemovablePath properties set before it can be created.";
            err_result[0x352] = "Volume attach is not in progress.";
            err_result[0x353] = "Volume export is not in progress.";
            err_result[0x354] = "Volume export already running.";
            err_result[0x355] = "Volume paths don't match.";
            err_result[0x356] = "Incompatible template field types.";
            err_result[0x357] = "Volume export path must be an empty directory.";
            err_result[0x358] = "Invalid volume definition object.";
            err_result[0x359] = "Invalid volume export version.";
            // 0x360 (864) says the volume files have to be copied before encryption or
            // compression. It stands apart from the volume run 0x351–0x359 (849–857) and belongs
            // with the server-side volume encryption codes 0x243B and 0x243C (9275–9276).
            err_result[0x360] = "The volume files must be copied in order to encrypt or compress the volume files.";
            err_result[0x365] = "There are no more words in the stream.";
            err_result[0x367] = "The stream has not been opened.";
            err_result[0x368] = "This stream is already open.";
            err_result[0x369] = "Image too small to be valid.";
            err_result[0x373] = "The indicated page is not part of this document.";
            err_result[0x374] = "Pages cannot be copied within the same document.";
            err_result[0x375] = "The text for this page is too large.";
            err_result[0x376] = "The location data for this page is too large.";
            err_result[0x380] = "The search object needs to have its command set in order to find results.";
            err_result[0x382] = "The search object cannot process more than one search at a time.";
            err_result[0x383] = "The search has not been completed.";
            err_result[0x384] = "The column name is invalid.";
            err_result[0x385] = "Invalid column type conversion.";
            err_result[0x393] = "The word you have attempted to add contains no text data.";
            err_result[0x394] = "The text of the word you have attempted to append contains more than one group of delimiters.";
            err_result[0x395] = "There are no delimiters between the last word of the text and the word you are attempting to add.";
            // 0x400 (1024) is the memory-allocation failure. The collection codes 0x410–0x414
            // (1040–1044) follow after a gap of unused values. A lookup of any value between 1025
            // and 1039 returns nothing.
            err_result[0x400] = "Memory could not be allocated.";
            err_result[0x410] = "The specified index is out of range for this collection.";
            err_result[0x411] = "The collection does not contain the specified object.";
            err_result[0x412] = "The specified object is already a member of this collection.";
            err_result[0x413] = "There is no object with the given sequence number.";
            err_result[0x414] = "Reached end of activity stream.";
            err_result[0x430] = "The thumbnail for this page is too large.";
            err_result[0x448] = "The stamp data must be a bitmap with a depth of 1.";
            // The annotation codes run from 0x448 (1096) to 0x456 (1110). They include geometry
            // checks such as at least one rectangle or point, and ordering rules such as linking
            // before the annotation is added or saving the page before writing an attachment.
            err_result[0x449] = "An annotation cannot be linked after it is added to the database.";
            err_result[0x44a] = "The given annotation is not part of this page object.";
            err_result[0x44b] = "Annotation not found.";
            err_result[0x44c] = "Image block annotation must contain at least one rectangle.";
            err_result[0x44d] = "Vector annotation must contain at least one point.";
            err_result[0x44e] = "The stamp requested has a different type.";
            err_result[0x44f] = "Annotation contains invalid rectangle.";
            err_result[0x450] = "Annotation contains invalid point.";
            err_result[0x451] = "Annotation contains invalid text position.";
            err_result[0x452] = "Cannot modify protected annotation.";
            err_result[0x453] = "The page must be saved before an attachment can be written.";
            err_result[0x454] = "Unknown annotation type.";
            err_result[0x455] = "Annotation must contain a text position before it can be linked.";
            err_result[0x456] = "The text object does not belong to the same page.";
            err_result[0x460] = "Domain account not found.";
            err_result[0x461] = "Invalid textual SID.";
            err_result[0x462] = "Not all account properties could be deleted.";
            err_result[0x463] = "Invalid device ID.";
            // The access-control codes run from 0x474 (1140) to 0x47B (1147). 0x479 (1145) names a
            // scope constant that must be used only for certain entries. The table only stores
            // that rule as text and does not enforce it.
            err_result[0x474] = "This rights object cannot be used to delete an entry from another object's ACL.";
            err_result[0x475] = "There is no compartment matching the given identifier.";
            err_result[0x476] = "There is no security level matching the given identifier.";
            err_result[0x477] = "You cannot specify a maximum security level unless a minimum level is also specified and the object is a folder or volume.";
            err_result[0x478] = "You cannot set an unauthorized compartment to be in/active by default.";
            err_result[0x479] = "Scope must be set to SCOPE_NONE only for non-entry ACEs.";
            err_result[0x47a] = "There is no ACE in this ACL for the specified user and scope.";
            err_result[0x47b] = "The right specified does not apply to this object.";
            err_result[0x483] = "This is not a record folder.";
            err_result[0x484] = "This folder is not a record series.";
            err_result[0x486] = "Error reading file.";
            err_result[0x487] = "Invalid file type.";
            err_result[0x488] = "Error writing to file.";
            err_result[0x489] = "Operation is not in progress.";
            err_result[0x490] = "Too much data was provided for the briefcase.";
            err_result[0x491] = "The briefcase object has not been initialized. Obtain a briefcase importer through a call to ILFFolder::ImportBriefcase.";
            err_result[0x492] = "This briefcase request does not support that property.";
            err_result[0x494] = "A briefcase operation is already in progress.";
            err_result[0x495] = "The template match provided is invalid.";
            err_result[0x496] = "A briefcase operation is not in progress.";
            err_result[0x4a3] = "Month definitions can only be added to annual cycles; day definitions to weekly cycles.";
            // The Windows authentication and secure-channel codes are 0x4B0–0x4B2 (1200–1202). The
            // SSL certificate codes follow later at 0x550–0x556 (1360–1366). Transport-security
            // failures are therefore split between two separate runs.
            err_result[0x4b0] = "The Windows security DLL failed to load.";
            err_result[0x4b1] = "Windows authentication failed.";
            err_result[0x4b2] = "The connection to Obnevio is not a secure channel and no security certificate is present.";
            err_result[0x4c0] = "A secure tag cannot have its security removed.";
            err_result[0x500] = "Unsupported column type.";
            // 0x501 (1281) gives the allowed range for wipe passes as 0 to 4 inclusive. The
            // dictionary does not check that range. It only supplies the message for whatever
            // check reports the code.
            err_result[0x501] = "Wipe passes value must be between 0 and 4.";
            err_result[0x502] = "The entry path column was not requested.";
            // The notification-connection codes are 0x511–0x514 (1297–1300). The server-side
            // 0x2379 and 0x237A (9073–9074) cover subscription limits and callback identifiers, so
            // notification problems can arrive from either block.
            err_result[0x511] = "Notification connection not established.";
            err_result[0x512] = "Notification connection reset.";
            err_result[0x513] = "Invalid notification subscription ID.";
            err_result[0x514] = "Cannot obtain secure notification connection.";
            err_result[0x530] = "General WMI error.";
            err_result[0x540] = "The requested property name is reserved for a system property.";
            err_result[0x541] = "The requested property is already assigned to this custom audit object.";
            err_result[0x542] = "The requested property is not assigned to this custom audit object.";
            err_result[0x543] = "The requested property name is too long.";
            err_result[0x544] = "Failed to initialize regional settings.";
            err_result[0x550] = "Failed to verify whether certificate is revoked.";
            err_result[0x551] = "SSL certificate is invalid.";
            err_result[0x552] = "SSL certificate was revoked.";
            err_result[0x553] = "The server's certificate was generated by an unknown Certificate Authority.";
            err_result[0x554] = "SSL host name does not match certificate host name.";
            err_result[0x555] = "The SSL certificate is expired.";
            err_result[0x556] = "Internal SSL error.";
            // The query-object state codes 0x560–0x564 (1376–1380) follow the order of a query's
            // lifecycle: not parsed, empty, already running, result not initialized, and no more
            // results.
            err_result[0x560] = "The query is not parsed.";
            err_result[0x561] = "The query is empty.";
            err_result[0x562] = "The query object cannot process more than one query at a time.";
            err_result[0x563] = "The query result has not been initialized.";
            err_result[0x564] = "The query does not have any more results to read from.";
            // The briefcase-signing and certificate codes run from 0x570 (1392) to 0x588 (1416),
            // with 0x57F (1407) left out. 0x589 and 0x58A (1417–1418) then list two cases where
            // streaming import is refused.
            err_result[0x570] = "A briefcase file is already loaded.";
            err_result[0x571] = "The briefcase file could not be loaded.";
            err_result[0x572] = "The loaded file is not a valid briefcase for signing.";
            err_result[0x573] = "The data could not be hashed properly.";
            err_result[0x574] = "Invalid key pair.";
            err_result[0x575] = "Error while signing data.";
            err_result[0x576] = "Error while decompressing briefcase.";
            err_result[0x577] = "The trailer is corrupted.";
            err_result[0x578] = "Invalid hash value.";
            err_result[0x579] = "The specified certificate store could not be opened.";
            err_result[0x57a] = "Key data could not be loaded.";
            err_result[0x57b] = "Invalid signature.";
            err_result[0x57c] = "Not enough information to determine which certificate to load.";
            err_result[0x57d] = "No certificate loaded.";
            err_result[0x57e] = "The cryptographic algorithm is not supported.";
            err_result[0x580] = "There is already a signature in progress.";
            err_result[0x581] = "The signature could not be initialized.";
            err_result[0x582] = "The signature is not initialized.";
            err_result[0x583] = "The specified data range is invalid.";
            err_result[0x584] = "Private key not available.";
            err_result[0x585] = "Public key not available.";
            err_result[0x586] = "The certificate's format is invalid.";
            err_result[0x587] = "Certificate could not be loaded.";
            err_result[0x588] = "The certificate could not be trusted.";
            err_result[0x589] = "Streaming import not supported on Obnevio 6 briefcases.";
            err_result[0x58a] = "Streaming import not supported on encrypted briefcases.";
            err_result[0x5a0] = "Error while briefcasing file.";
            err_result[0x5a1] = "OCR Failure.";
            // 0x5A2 (1442) is the last assignment, so the client block ends here. Every key the
            // dictionary holds has now been written once, with no duplicates in any of the three
            // blocks.
            err_result[0x5a2] = "XML validation failure. Enable logging for details.";
            // The caller gets a new dictionary that nothing else refers to, so adding, changing or
            // removing entries in it has no effect on other callers or on later calls. Each later
            // call rebuilds all 719 entries from the start.
            return err_result;
        }

    }
}
