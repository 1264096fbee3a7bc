using System;
using System.Text.RegularExpressions;
using System.Globalization;
using Obnevio.RepositoryAccess.Properties;
using System.Text;


namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Contains static classes that encapsulate utilities for the Obnevio Client SDK.
    /// </summary>
    /// <remarks> Friend my not be used in the CLS compliant interface</remarks>

    public static class ObnevioResource
    {
        #region ***    Constants    ***

        // ReSharper disable InconsistentNaming
        // All of these constant values are duplicated because the source resource values are unchangeable.

        // Error defintions from the Client SDK
        internal const int ERR_EXPORTFILEEXISTS = 5100;
        /// <summary>
        /// These values must match the codes the repository server and toolkit return. Renumbering
        /// one breaks its message lookup, because the resource name is built from the number.
        /// </summary>
        internal const int IDS_ERR_GENERIC_FORMAT_STRING = 5700;
        internal const int FLEXERR_UNKNOWN = 5800;
        internal const int FLEXERR_FOLDORIENT = 5801;
        internal const int FLEXERR_MOUNTVOL = 5802;
        internal const int FLEXERR_ORIENTFAIL = 5850;
        internal const int FLEXERR_GENSECURITY = 5851;
        internal const int FLEXERR_MIGRATE = 5852;
        internal const int ERR_UNKNOWN = 6000;      /*"System error: ["*/
        internal const int ERR_NODOCS = 6001;   /* "Logic error: no open document"*/
        internal const int ERR_APISLOT = 6002;  /* "No Client SDK sessions available"*/
        internal const int ERR_APIINVALIDPARAM = 6003;  /* "Invalid Client SDK function parameter"*/
        internal const int ERR_APINOSLOT = 6004;    /* "Client SDK session no longer available"*/
        internal const int ERR_CANCEL = 6010;   /* "Operation cancelled"*/
        internal const int ERR_VOLNOTMOUNTED = 6020;    /* "Source volume not mounted"*/
        internal const int ERR_IMPORT = 6310;   /*"Could not import file."*/
        internal const int ERR_TOCFAILED = 6313;    /*"could not get Table of Contents"*/
        internal const int ERR_EMPTY = 6315;    /*"selection is empty"*/
        internal const int ERR_VOLFULLPATH = 6316;  /*"bad volume full path"*/
        internal const int ERR_PATHEXIST = 6317;    /*"Specified path already exists."*/
        internal const int ERR_SPACEINPATH = 6319;  /*"Do not start the full path name with a space."*/
        internal const int ERR_NOTEMPLATE = 6320;   /* "There are no templates to assign"*/
        internal const int ERR_ROOTNODEL = 6321;    /*"Specify a name for the folder to be added."*/
        internal const int ERR_ROOTNONAME = 6322;   /*"This is the root folder, only the name can be changed."*/
        internal const int ERR_BADNAME = 6323;  /*"Name is invalid."*/
        internal const int ERR_FILEONE = 6324;  /* "File must be one document"*/
        internal const int ERR_NOFILE = 6325;   /*"No file selected."*/
        internal const int ERR_DOCINDEX = 6326; /*"Doc not selected for indexing"*/
        internal const int ERR_DOCPROCESS = 6327;   /*"doc not selected for processing"*/
        internal const int ERR_FOLDPRINT = 6328;    /*"Folder Summary could not be printed"*/
        internal const int ERR_DOCNOTEMPLATE = 6329;    /*"Doc selected has no template. Cannot index. "*/
        internal const int ERR_NOTSAMEVOLUMES = 6331;   /*"Source Objects are on Different Volumes"*/
        internal const int ERR_DOCNOPAGE = 6332;    /* "Doc selected has no pages to export"*/
        internal const int ERR_BATCHPAGE = 6333;    /*"Cannot Reorder Pages of Document when batch has unindexed docs"*/
        internal const int ERR_NODRAGONELECTDOC = 6334; /*"Electronic document linked to the document does not exist and import failed. Cannot drag and drop document."*/
        internal const int ERR_PAGERANGE = 6335;    /*"bad page range"*/
        internal const int ERR_COMPRESS = 6336; /*"could not compress"*/
        internal const int ERR_DECOMPRESS = 6337;   /*"could not decompress"*/
        internal const int ERR_DOCELECTPROCESS = 6338;  /*"Selected Document has an electronic file, Can not perform out-of-place processing"*/
        internal const int ERR_NOTFOLDER = 6339;    /*"Selected object is not a folder or is a folder shortcut"*/
        internal const int ERR_NOPAGES = 6340;  /*"Document has no pages"*/
        internal const int ERR_EDOCNOPAGES = 6341;  /*"Four or more parts of the Edoc version specifier is ambiguous or conflicting; cannot parse version specifier"*/
        internal const int ERR_NAMEBACKSLASH = 6342;    /*"Name cannot contain backslash characters."*/
        internal const int ERR_PRTNOLOAD = 6350;    /*"Printer driver could not be loaded."*/
        internal const int ERR_TNONAME = 6360;  /* "no name"*/
        internal const int ERR_TUNIQNAME = 6361;    /*"duplicate template name"*/
        internal const int ERR_TNOFIELDS = 6362;    /*"no fields"*/
        internal const int ERR_TUNIQFNAME = 6363;   /*"duplicate field name"*/
        internal const int ERR_TSTRINGLEN = 6364;   /*"String length field Range must be positive and less than 2048"*/
        internal const int ERR_TDOCS = 6365;    /*"There are documents associated to this template."*/
        internal const int ERR_TBADNAME = 6366; /*"Name is invalid"*/
        internal const int ERR_TFIELDCHG = 6367;    /*"Can not change data type of existing field from one to the other"*/
        internal const int ERR_MAXTEMPLATEFIELDS = 6368;    /*"Maximum number of fields allowed"*/
        internal const int ERR_OCRPAGEGOTO = 6380;  /*"Device Page Not Supported for OCR in place. Please Select a Regular Page. "*/
        internal const int ERR_OCRFLAGS = 6381; /*"OCR conversion flags not supported. Downlevel 5.1 Server probably. Please download new version of Bench from the web site or use the557 Latest Server. "*/
        internal const int ERR_OCRTOFILE = 6382;    /*"OCR To File not allowed for version prior to 5.1. Please contact Obnevio support and upload new version of Client SDK or, use oldocr command line. "*/
        internal const int ERR_CONV2TIFF = 6384;    /*"Converting Image to TIFF Group 4.  "*/
        internal const int ERR_BADSERVERPATH = 6385;    /*"Server path is invalid or Server is not available.  "*/
        internal const int ERR_OCRFAIL = 6386;  /*"Optical Character Recognition was not successful.  Please try again.  "*/
        internal const int ERR_OCRBADLANG = 6387;   /*"OCR Language file not found. Please verify that your installation includes the XFL (Extra Fine Language Pack) which includes language files for OCR. "*/
        internal const int ERR_DELETEUSER = 6388;   /*"User cannot be deleted because it is being used in a book, rule or watch."*/
        internal const int ERR_DELETEGROUP = 6389;  /*"Group cannot be deleted because it is being used in a book, rule or watch."*/
        internal const int ERR_BADBRIEFVERSION = 6395;  /*"Bad briefcase version or briefcase is corrupted."*/
        internal const int ERR_BADBRIEFCASE = 6396; /*"Bad briefcase file or briefcase is corrupted."*/
        internal const int ERR_BRIEFCASEEOF = 6397; /*"Corrupt or incomplete briefcase file."*/
        internal const int ERR_AUTONAMESYNTAX = 6398;   /*"Named Document Function checker returned error code%I[%D/%I](%B)%B"*/
        internal const int ERR_NORIGHTS = 6399; /*"No rights to execute command."*/
        internal const int ERR_IMPNOTDONE = 6400;   /*"Not all items were imported."*/
        internal const int ERR_INVDATE = 6401;  /* "Invalid date"*/
        internal const int ERR_INVINTEGER = 6402;   /*"Only whole numbers and optional minus sign allowed. Please re-enter."*/
        internal const int ERR_BADPASSWORD = 6403;  /* "New password and confirmation password do not match"*/
        internal const int ERR_SECMEM = 6404;   /*"Not enough security memory available."*/
        internal const int ERR_DUPNAME = 6405;  /*"Duplicate name not allowed."*/
        internal const int ERR_MIGDELETE = 6406;    /*"Cannot have a migration task with either a Walkaway or Delete option ON"*/
        internal const int ERR_SUPERSELF = 6407;    /*"Superuser locked self out of security."*/
        internal const int ERR_IOREAD = 6408;   /*"Error reading file."*/
        internal const int ERR_IOWRITE = 6409;  /*"Error writing file."*/
        internal const int ERR_IOOPEN = 6410;   /*"Error opening file."*/
        internal const int ERR_IOCREATE = 6411; /*"Error creating file."*/
        internal const int ERR_IODELETE = 6412; /*"Error deleting file."*/
        internal const int ERR_IOSEEK = 6413;   /*"Error seeking in file."*/
        internal const int ERR_IOACCESS = 6414; /*"Access denied."*/
        internal const int ERR_THUMBNAILDATA = 6415;    /*"Thumbnail data for document[%D]is corrupt."*/
        internal const int ERR_CANNOTADDTOSELECTION = 6416; /*"Adding to selection failed."*/
        internal const int ERR_BRIEFCASEASSERTFAILED = 6417;    /*"Process could not be started."*/
        internal const int ERR_MASSIMPDIALOGFAILED = 6418;  /*"Mass Import Progress Dialog could not be instantiated"*/
        internal const int ERR_VOLUMENOTEXPORTED = 6419;    /*"Volume submitted for registration is not exported.  Please export, make read-only and then register."*/
        internal const int ERR_LIST_BADFOLDER = 6430;   /*"Bad folder[%I][%E]."*/
        internal const int ERR_LIST_BADRENAME = 6431;   /*"Bad rename for document[%I][%E]."*/
        internal const int ERR_LIST_NOPAGES = 6432; /*"Document[%I][%E]has no pages. It will not be imported."*/
        internal const int ERR_LIST_BADDOCNAME = 6433;  /*"Autonaming syntax for document[%I][%E]returned an invalid name, %I[%E]. Document will not be imported."*/
        internal const int ERR_LIST_INVALIDFORMAT = 6434;   /*"The format of the index file [%I][%E] is not valid.  See error in log file located in install directory of General Tools (program files\\Obnevio\\General Tools)."*/
        internal const int ERR_LIST_FIELDSNOTTERMINATED = 6436; /*"Template fields not terminated with bar (|) character. doc = %I%E, sequence = %I%E, template = %I %E, fields = %I%E."*/
        internal const int ERR_LIST_INDEXOPTIONINVALID = 6439;  /*"Index option is missing or invalid."*/
        internal const int ERR_REGSERIAL = 6500;    /*"Invalid serial number. Please check your registration information and create a Registration.dat file again."*/
        internal const int ERR_REGBAD = 6501;   /*"Registration file is not valid. Please contact Obnevio Customer Support to obtain a new Registration.dat file."*/
        internal const int ERR_NODBASE = 6502;  /* "Database not found"*/
        internal const int ERR_EARLIERFATAL = 6503; /*"Error occurred earlier"*/
        internal const int ERR_NOSERVER = 6505; /*"Server connection lost. Please contact System Administrator"*/
        internal const int ERR_UPDATEFLAG = 6506;   /*"No updates. Refresh Section Manually."*/
        internal const int ERR_MAXUSER = 6507;  /*"Maximum allowed users exceeded. Do you want to restart application?"*/
        internal const int ERR_LOGIN = 6508;    /*"Unable to login to Database RM Edition. Please provide admin login name and password."*/
        internal const int ERR_EXPIRE = 6509;   /*"This configuration has expired."*/
        internal const int ERR_DLLBAD = 6510;   /*"Obnevio Error missing dll."*/
        internal const int ERR_DISKFULL = 6511; /*"Disk full."*/
        internal const int ERR_DATABASE = 6512; /*"Database open/read failed."*/
        internal const int ERR_BADBTVER = 6513; /*"Incorrect Btrieve version."*/
        internal const int ERR_NOFINDDLL = 6515;    /*"Error loading dll: +Cannot find dll."*/
        internal const int ERR_NOLOADDLL = 6516;    /*"Error loading dll: -:Error occurred loading dll."*/
        internal const int ERR_VERSION = 6517;  /*"Client SDK version mismatch. File is incompatible."*/
        internal const int ERR_WRITEFAIL = 6518;    /*"Write error"*/
        internal const int ERR_NOMEM = 6519;    /*"Not enough memory"*/
        internal const int ERR_SERVERTIMEOUT = 6520;    /*"No response from Server.  Server Not Running or Not Enough Resources.  "*/
        internal const int ERR_NODISPLAY = 6521;    /* "No display available"*/
        internal const int ERR_NETWORKFAIL = 6522;  /*"Network failure. Could not obtain network address."*/
        internal const int ERR_BADWINSOCKVER = 6523;    /*"Incompatible version of WINSOCK.DLL"*/
        internal const int ERR_INVALIDIPHOST = 6524;    /*"Host entry not found. "*/
        internal const int ERR_IPCONNFAILED = 6525; /*"Cannot Connect. "*/
        internal const int ERR_DATABASESPECIFIC = 6526; /* "Database specific error."*/
        internal const int ERR_MAXCONNECTIONS = 6527;   /*"Max connections in use.  Increase number of simultaneous connections in your Obnevio.cfg file "*/
        internal const int ERR_INVALIDCONNECTION = 6528;    /*"Attempt to connect to different database while connection is active. "*/
        internal const int ERR_NOTRUNFROMLOADER = 6529; /*"Obnevio applications must be started from the LoadLF."*/
        internal const int ERR_UNLICENSED = 6530;   /*"Obnevio Administration needs to be licensed."*/
        internal const int ERR_LICCORRUPT = 6531;   /* "License Data has been corrupted."*/
        internal const int ERR_REMOVEDFROMDATABASE = 6532;  /*"The Trustee has been removed from the database. Please update the database."*/
        internal const int ERR_SERVERPROCESSING = 6533; /*"Out of Place Processing with New Obnevio Server is running"*/
        internal const int ERR_PROBWRITINGTOFILE = 6534;    /*"Problem writing to file"*/
        internal const int ERR_NOMAPI = 6535;   /*"Mapi Reference not found"*/
        internal const int ERR_PERFMON = 6536;  /*"An unusual performance monitoring error has occurred."*/
        internal const int ERR_MAPIIMPORTINIT = 6537;   /*"An unusual error occurred while attempting to initialize the MAPI subsystem."*/
        internal const int ERR_SINIT = 6550;    /* "Starting the server failed - no registry?"*/
        internal const int ERR_STIMER = 6551;   /*"Starting the timer failed"*/
        internal const int ERR_SSTAT = 6552;    /*"Getting the status register failed"*/
        internal const int ERR_SSERVER = 6553;  /*"Server is not in the right state"*/
        internal const int ERR_SHILITE = 6554;  /*"Highlighting region is not available"*/
        internal const int ERR_VOLCREATE = 6561;    /* "Cannot create Volume"*/
        internal const int ERR_CREATEDIR = 6562;    /*"Cannot create volume directory."*/
        internal const int ERR_VOLNONAME = 6563;    /*"Volume name was not given."*/
        internal const int ERR_VOLLABELCREATE = 6564;   /*"Cannot create volume label."*/
        internal const int ERR_VOLNOTUNIQUE = 6565; /*"Volume name is not unique."*/
        internal const int ERR_VOLUMEPATHINVALID = 6566;    /*"The volume path given is not valid."*/
        internal const int ERR_BADSTAMPBMP = 6580;  /*"[ERROR] creating stamp. Bitmap is not 16 color and standard orientation (top-down) or does not have the same dimensions or color table as other rubber stamps. "*/
        internal const int ERR_DONGLEMISSING = 6581;    /*"Dongle not attached to a parallel port of this workstation."*/
        internal const int ERR_DONGLENOTPROGRAMMED = 6582;  /*"Dongle does not have the appropriate Client SDK licensing code."*/
        internal const int ERR_DONGLEBADPRODUCT = 6583; /*"Dongle does not have code for this application module."*/
        internal const int ERR_USER_ACCOUNTLIMIT = 6590;    /*"%1 - %2"*/
        internal const int ERR_DISPENGINE = 6601;   /*"An unusual error occurred while converting an electronic file."*/
        internal const int ERR_DISPNOMEM = 6602;    /*"An unusual error occurred while converting an electronic file."*/
        internal const int ERR_DISPIO = 6603;   /*"An unusual error occurred while converting an electronic file."*/
        internal const int ERR_DISPILLEGALFORMAT = 6604;    /*"An unusual error occurred while converting an electronic file."*/
        internal const int ERR_DISPCANCEL = 6605;   /*"Operation Cancelled."*/
        internal const int ERR_DISPBADDEST = 6606;  /*"An unusual error occurred while converting an electronic file."*/
        internal const int ERR_DISPBADHANDLE = 6607;    /*"An unusual error occurred while converting an electronic file."*/
        internal const int ERR_DISPUNKNOWN = 6608;  /*"An unusual error occurred while converting an electronic file."*/
        // ReSharper disable UnusedMember.Global
        internal const int ERR_DISP_ILLEGALSRCFORMAT = 6611;
        /// <summary>
        /// These three display-conversion codes have no message text noted beside them. Their
        /// lookup still goes through the "MSG" resource names and falls back to the general message
        /// if none exists.
        /// </summary>
        internal const int ERR_DISP_ILLEGALTRGTFORMAT = 6612;
        internal const int ERR_DISP_FILENOTFOUND = 6613;
        // ReSharper restore UnusedMember.Global
        internal const int ERR_DISPINVALIDPARAM = 6614; /*"An unusual error occurred while converting an electronic file."*/
        internal const int ERR_SCAN_FAIL = 6701;    /*"Unknown scan error."*/
        internal const int ERR_SCAN_ENGINEFAIL = 6702; /*"The scan engine generated an unexpected error."*/
        internal const int ERR_SCAN_BADPARAM = 6703;    /*"Unknown scan error."*/
        internal const int ERR_SCAN_BADVALUE = 6704;    /*"Unknown scan error."*/
        internal const int ERR_SCAN_NOPAPER = 6705;     /*"No paper - check paper tray."*/
        internal const int ERR_SCAN_PAPER = 6706;       /*"Paper type not supported."*/
        internal const int ERR_SCAN_NOTREADY = 6707;    /*"Scanner is not ready."*/
        internal const int ERR_SCAN_TIMEOUT = 6708;     /*"Scan command timed out before end of process."*/
        internal const int ERR_SCAN_BUSY = 6709;        /*"Scanner is in use by another process."*/
        internal const int ERR_SCAN_PAPERJAM = 6710;    /*"Paper is jamed in the scanner mechanism."*/
        internal const int ERR_SCAN_NOSCANNER = 6711;   /*"No scanner found - check connections and power."*/
        internal const int ERR_SCAN_NOSCSI = 6712;      /*"No SCSI found - check that the SCSI card's driver is running."*/
        internal const int ERR_SCAN_NOCOMM = 6713;  /*"No COMM found - check connections and port number."*/
        internal const int ERR_SCAN_NODRIVER = 6714;    /*"No Scan device driver - check the installation process."*/
        internal const int ERR_SCAN_CANCEL = 6715;  /*"Scanning operation canceled."*/
        internal const int ERR_SCAN_NOMEM = 6716;   /*"Lack of memory to complete the operation."*/
        internal const int ERR_SCAN_SCANNER = 6717; /*"The scanner device generated an unexpected error."*/
        internal const int ERR_ENGINE_NO_MEM = 7000;    /*"Out of Memory"*/
        internal const int ERR_INSUFFICIENT_BUFFER = 7001;/* "Insufficient Buffer"*/
        /// <summary>
        /// This code has no message noted beside it; the comment below explains how its message is
        /// handled.
        /// </summary>
        internal const int ERR_UNKNOWN_FUNCTION = 7002;
        // always display this main mesasge -
        //  controlled by code in CO_GetLastError

        internal const int ERR_INVALIDPARAM = 7003; /* "Invalid Parameter"*/
        internal const int ERR_PATH_NOT_FOUND = 7004;   /*"Path not found."*/
        internal const int ERR_THREADCREATEFAIL = 7005; /*"Unable to create watchdog thread. Please check that CDB is running on  this machine or on the network."*/
        internal const int ERR_SEMAPHORETIMEOUT = 7006; /*"Timed out waiting for external semaphore."*/
        internal const int ERR_SEMAPHORENOTINITIALIZED = 7007;  /*"Semaphore was not initialized."*/
        internal const int ERR_SEMAPHOREUNABLETOCREATE = 7008;  /*"Unable to create a semaphore. Check if there is enough space."*/
        internal const int ERR_GET_FISCAL_YEAR = 7009;  /*"Fiscal year could not be obtained from current date."*/
        internal const int ERR_CURSOR_UNINITIALIZED = 7010; /* "Cursor has not been initialized"*/
        internal const int ERR_ALREADY_INITIALIZED = 7011;  /*"Cursor has already been initialized."*/
        internal const int ERR_ALREADY_LOGGED_IN = 7012;    /* "Operation illegal - already logged in"*/
        internal const int ERR_CONNECTION_UNINITIALIZED = 7013; /* "Connection has not been initialized"*/
        internal const int ERR_STILL_LOGGED_IN = 7014;  /* "Operation illegal - still logged in."*/
        internal const int ERR_FILE_NOT_FOUND = 7015;   /* "File not found."*/
        internal const int ERR_DIR_NOT_EMPTY = 7016;    /* "Directory not empty."*/
        internal const int ERR_NONRF_UNDER_SERIES = 7017;   /*"Only record folder can be created under record series."*/
        internal const int ERR_NO_UNCUTOFF = 7018;  /*"Cutoff cannot be undone because the entry is not currently cutoff."*/
        internal const int ERR_NOT_RM = 7019;   /*"Not a Records Management server."*/
        internal const int ERR_DB_INCOMPATIBLE_VERSION = 7020;  /* "Incompatible database version"*/
        internal const int ERR_DB_INCOMPATIBLE_DBMS = 7021; /* "Incompatible database system"*/
        internal const int ERR_DATABASE_DOES_NOT_EXIST = 7023;  /* "System/repository database does not exist"*/
        internal const int ERR_MAXDATABASE = 7024;  /*"Essential server cannot host the database as it would exceed the maximum or maximum connections limit."*/
        internal const int ERR_READDBLOADINFO = 7025;   /* "Not a standalone or essential server"*/
        internal const int ERR_WRITEDBLOADINFO = 7026;  /* "Not an essential server"*/
        internal const int ERR_DATABASE_NAME_NOT_UNIQUE = 7027; /*"Database name specified is not unique"*/
        internal const int ERR_ACQUIRE_CREDENTIALS_FAILED = 7028;   /*"Unable to acquire credentials"*/
        internal const int ERR_ACQUIRE_CRYPT_CONTEXT = 7029;    /*"Failed to acquire CSP context."*/
        internal const int ERR_BTRIEVE = 7030;  /*"Database access error:"*/
        internal const int ERR_DB_CREATE = 7031;    /* "Could not create database"*/
        internal const int ERR_TABLEOPEN = 7032;    /* "Unable to open table"*/
        internal const int ERR_TABLECLOSE = 7033;       /* "Unable to electTableActrueataError close table"*/
        internal const int ERR_TRANSACTION = 7034;      /* "Error occurred during transaction in memory a ccess"*/
        internal const int ERR_DB_PERMISSION = 7036;    /* "Not enough permission to create database"*/
        internal const int ERR_TABLEDELETE = 7038;      /* "Unable to delete table"*/
        internal const int ERR_BTRIEVE_NOT_FOUND = 7039;    /*"Database access error: 3002 (Btrieve error occurred because the requested record could not be found. )"*/
        internal const int ERR_LOCAL_DRIVE_ONLY = 7040; /*"Database and server must be installed on local drives."*/
        internal const int ERR_SQL = 7050;  /* "ODBC or database-specific error"*/
        internal const int ERR_COM = 7051;  /* "Internal error"*/
        internal const int ERR_UNHANDLED_EXCEPTION = 7052;  /* "Unhanded Exception caught by the server"*/
        internal const int ERR_MULTIPLE_REPOSITORIES = 7053;    /*"Server must have only one repository"*/
        internal const int ERR_TOC_NOTEXIST = 7100; /* "Volume contents not found"*/
        internal const int ERR_TOC_DUPLICATE_NAME = 7101;   /* "Duplicate object name in the same folder"*/
        internal const int ERR_OBJECT_DUPLICATE_SORTPOS = 7102; /* "Two objects have identical sort positions"*/
        internal const int ERR_OBJECT_DUPLICATE = 7103; /* "Volume contents matched against an entry"*/
        internal const int ERR_OBJECT_CREATE = 7104;    /* "Cannot create object"*/
        internal const int ERR_OBJECT_DELETE = 7105;    /* "Cannot delete object"*/
        internal const int ERR_OBJECT_UPDATE = 7106;    /* "Cannot update object"*/
        internal const int ERR_OBJECT_READ = 7107;  /* "Could not read from a file"*/
        internal const int ERR_OBJECT_ORPHANED = 7108;  /* "Orphaned file or database record has been found"*/
        internal const int ERR_VOLUME_NOTEXIST = 7110;  /* "volume could not be found"*/
        internal const int ERR_VOLUME_DUPLICATE = 7111; /* "Volume${ID/Name} already exists"*/
        internal const int ERR_VOLUME_CREATE = 7112;    /* "Cannot create volume"*/
        internal const int ERR_VOLUME_DELETE = 7113;    /* "Cannot delete volume"*/
        internal const int ERR_VOLUME_UPDATE = 7114;    /* "Cannot update volume attributes"*/
        internal const int ERR_VOLUME_PHYSDELETE = 7115;    /* "Cannot physically delete data for the volume"*/
        internal const int ERR_TEMPLATEDEF_NOTEXIST = 7120; /* "Template could not be found"*/
        internal const int ERR_TEMPLATEDEF_DUPLICATE = 7121;    /* "Duplicate template name encountered on a volume"*/
        internal const int ERR_TEMPLATECREATE = 7122;   /* "Could not create template"*/
        internal const int ERR_TEMPLATEDEF_DELETE = 7123;   /* "Could not delete the document template"*/
        internal const int ERR_TEMPLATE_MODIFY = 7124;  /* "Could not modify the document template"*/
        internal const int ERR_TEMPLATELINK_NOTEXIST = 7130;    /* "Template links file not found"*/
        internal const int ERR_TEMPLATELINK_DUPLICATE = 7131;   /* "Duplicate template link encountered during attempt to create template link"*/
        internal const int ERR_TEMPLATELINK_CREATE = 7132;  /* "Could not create a document link"*/
        internal const int ERR_TEMPLATELINK_DELETE = 7133;  /* "Could not delete a document link"*/
        internal const int ERR_TEMPLATELINK_UPDATE = 7134;  /* "Could not update a document link"*/
        internal const int ERR_TEMPLATELINK_READ = 7135;    /* "Could not read a template association"*/
        internal const int ERR_TRUSTEE_DOES_NOT_EXIST = 7140;   /* "Trustee does not exist"*/
        internal const int ERR_TRUSTEE_DUPLICATE = 7141;    /* "Trustee already exists"*/
        internal const int ERR_TRUSTEE_CREATE = 7142;   /* "Could not create a trustee"*/
        internal const int ERR_TRUSTEE_DELETE = 7143;   /* "Could not delete a trustee"*/
        internal const int ERR_TRUSTEE_UPDATE = 7144;   /* "Could not update a trustee"*/
        internal const int ERR_TRUSTEE_EXPIREDPASSWORD = 7146;  /* "Trustee's password has expired."*/
        internal const int ERR_GROUPENTRY_NOTEXIST = 7150;  /* "Group entry could not be found"*/
        internal const int ERR_GROUPENTRY_DUPLICATE = 7151; /* "Trustee entry already exists"*/
        internal const int ERR_GROUPENTRY_CREATE = 7152;    /* "Could not create a group entry"*/
        internal const int ERR_GROUPENTRY_DELETE = 7153;    /* "Could not delete a group entry"*/
        internal const int ERR_GROUPENTRY_UPDATE = 7154;    /* "Could not update a group entry"*/
        internal const int ERR_PAGE_NOTEXIST = 7170;    /* "Page could not be found"*/
        internal const int ERR_PAGE_UPDATE = 7174;  /* "Page could not be configured"*/
        internal const int ERR_PAGE_MOVE = 7175;    /* "Could not move a page"*/
        internal const int ERR_TEMPLATEDATA_NOTEXIST = 7180;    /* "Document templates not associated with this Trustee"*/
        internal const int ERR_TEMPLATEDATA_DUPLICATE = 7181;   /* "Duplicate document templates encountered for the trustee"*/
        internal const int ERR_TEMPLATEDATA_CREATE = 7182;  /* "Could not create data template"*/
        internal const int ERR_TEMPLATEDATA_DELETE = 7183;  /* "Could not delete data template for the trustee"*/
        internal const int ERR_TEMPLATEDATA_UPDATE = 7184;  /* "Could not update data template for the trustee"*/
        internal const int ERR_TEMPLATEDATA_STAT = 7185;    /* "Document template unusable for this Trustee"*/
        internal const int ERR_TEMPLATEDATA_READ = 7186;    /* "Could not read a document template from file"*/
        internal const int ERR_WOFENTRY_NOTEXIST = 7190;    /* "Walk-Off entry not found"*/
        internal const int ERR_WOFENTRY_DUPLICATE = 7191;   /* "Duplicate Walk-Off entry"*/
        internal const int ERR_WOFENTRY_CREATE = 7192;  /* "Could not create walk-off entry"*/
        internal const int ERR_WOFENTRY_DELETE = 7193;  /* "Could not delete walk-off entry"*/
        internal const int ERR_WOFENTRY_UPDATE = 7194;  /* "Could not update walk-off entry"*/
        internal const int ERR_QUEUE_ENQUEUE = 7205;    /* "cannot queue"*/
        internal const int ERR_WATERMRK_GRPNOTEXIST = 7230; /*"Watermark group does not exist."*/
        internal const int ERR_TFIELDACL_DOES_NOT_EXIST = 7270; /* "Template lacl file does not exist"*/
        internal const int ERR_TFIELD_DOES_NOT_EXIST = 7272;    /* "Template field file does not exist"*/
        internal const int ERR_TFIELD_READ = 7273;  /* "Could not read template field information"*/
        internal const int ERR_TFIELD_CORRUPT = 7274;   /* "Template data file is corrupt"*/
        internal const int ERR_TFIELDACL_READ = 7275;   /* "Could not read template field acl information."*/
        internal const int ERR_RECORD_VERSION_DOES_NOT_EXIST = 7280;    /*"Cannot fetch field data for unfiled record version."*/
        internal const int ERR_CYCLICFOLDERMOVE = 7300; /*"Cyclic folder move."*/
        internal const int ERR_REMOVEREAL = 7301;   /*"Real folders or records must be removed by the linking trustee."*/
        internal const int ERR_FOLDERDELETEDEPTH = 7302;    /*"Cannot delete this folder beause it has more than % subfolders."*/
        internal const int ERR_COPYPARENTNOTFOLDER = 7303;  /*"Destination folder's parent is not a folder."*/
        internal const int ERR_UNIQUELOCALTIMEOUT = 7304;   /*"Down-level server did not generated a unique local ID in time"*/
        internal const int ERR_FOLDTREEDISPLIMIT = 7305;    /*"Deletion of the folder[%D/%D]and all its contents exceeded the limit of %D entries."*/
        internal const int ERR_FOLDCONTENTNOTDEL = 7306;    /*"Folder[%D/%D]could not be completely deleted."*/
        internal const int ERR_FOLDNOTFOUND = 7307; /*"Folder could not be found."*/
        internal const int ERR_CANTCOPYFOLDER = 7308;   /*"Cannot copy folder[%D/%D], where user is not linked, to a nonexistent trustee folder[%D/%D]."*/
        internal const int ERR_VOLUME_READ_ONLY = 7310; /* "Volume data has been marked read-only. It cannot be written"*/
        internal const int ERR_MIGTOCONVERTED = 7311;       /*"MIGTO Task is already converted to a Obnevio Migration"*/
        internal const int ERR_VOLUMENOTEMPTY = 7312;       /*"Cannot delete a volume unless it is empty."*/
        internal const int ERR_VOLUME_ALREADY_EXISITS_AT_PATH = 7313;       /*"Cannot create a volume because the volume files already exist at specified path 0%I."*/
        internal const int ERR_VOLUMENEEDSUPDATE = 7314;    /*"The local repository (%1) needs to be updated before it can be registered on this remote server.  Unmount the volume, export in read-write mode, register via %2, and export in read-only mode."*/
        internal const int ERR_REMOTEVOLNOTAVAILABLE = 7315;    /*"The remote volume is not marked as eligible."*/
        internal const int ERR_SERVERVOLUMENOTEXPORTED = 7316;  /*"The server volume is not exported."*/
        internal const int ERR_VOLUME_NOT_MOUNTED = 7317;   /*"Volume is not mounted."*/
        internal const int ERR_VOLUME_FULL = 7318;      /*"Volume is full.  Cannot store or modify pages.  Please create a new volume to contain these type of objects.  Refer to the help topic, Working with Device Pages, for more information." */
        internal const int ERR_VOLUMEWARN = 7319;       /*"Volume is almost full.  Please create a new volume to contain future pages.  Refer to the help topic, Working with Device Pages, for more information. "*/
        internal const int ERR_OBJECTHASTEMPLATE = 7320;    /*"Objectnumber%VU already has a template."*/
        internal const int ERR_OBJECTNOTEMPLATE = 7321; /*"Cannot find template on specified volume."*/
        internal const int ERR_MAXTEMPLATESONVOLUME = 7322; /*"No more space available on volume to add template."*/
        internal const int ERR_TEMPLATEMODIFY = 7323;   /*"Template is currently in use. Cannot update Field format or Default Value of a field in an existing template<TEMPLATE ID = %U>."*/
        internal const int ERR_TEMPLATEDATAINVALID = 7324;  /*"Invalid template data found."*/
        internal const int ERR_TEMPLATEDATA_MISSING_REQUIRED = 7325;    /*"Required data missing from template data."*/
        internal const int ERR_TEMPLATEADDLIST = 7327;  /*"Cannot attach template to folder--folder has too many children."*/
        internal const int ERR_TEMPLATE_BAD_REGEX = 7328;   /*"Template field's regular expression is invalid."*/
        internal const int ERR_SECURITYNOTENABLED = 7330;   /*"Volume security not enabled. Operation failed."*/
        internal const int ERR_PASSWORDINCORRECT = 7331;    /*"CSecurityError: Password incorrect."*/
        internal const int ERR_ACCESS = 7332;   /*"CSecurityError: Could not get access."*/
        internal const int ERR_USERLOGGEDIN = 7333; /*"CSecurityError: User has not exited Obnevio on TWAIN workstation."*/
        internal const int ERR_LISTUSERS = 7334;    /*"CSecurityError: Could not list Scanning Users."*/
        internal const int ERR_OBJECTNOTCACHED = 7335;  /*"object not found in cache.  This may indicate database corruption."*/
        internal const int ERR_NODISCONNECTSELF = 7336; /*"Not allowed to disconnect yourself."*/
        internal const int ERR_INVALIDUSER = 7337;  /*"Invalid Trustee Name"*/
        internal const int ERR_UNDERMAINTENANCE = 7338; /*"The repository is currently under maintenance. Only the super user can connect. Please contact the super user."*/
        internal const int ERR_USERDISABLED = 7339; /*"User is disabled"*/
        internal const int ERR_MAXPAGE = 7340;  /*"Document cannot have more than %U pages"*/
        internal const int ERR_NODOMAINAUTH = 7341; /*"Invalid domain name or password specified for the selected authentication type."*/
        internal const int ERR_PASSWORD_TOOLONG = 7342; /*"Password must be less than %D characters."*/
        internal const int ERR_DISABLING_FORBIDDEN = 7343;  /*"Cannot disable the %S trustee."*/
        internal const int ERR_PASSWORD_TOOSHORT = 7344;    /*"Password must contain at least %D characters."*/
        internal const int ERR_PASSWORD_TOOSIMPLE = 7345;   /*"Password must contain at least %D different character(s)."*/
        internal const int ERR_PASSWORD_REUSED = 7346;  /*"Password cannot be identical to %D previous password(s)."*/
        internal const int ERR_PASSWORD_CHANGE_FORBIDDEN = 7347;    /*"User is not permitted to change his/her own password."*/
        internal const int ERR_PASSWORD_NAME = 7348;    /*"Password cannot be same as user name"*/
        internal const int ERR_PASSWORD_EXPIRED = 7349; /*"Password has expired"*/
        internal const int ERR_BADDOCHANDLE = 7350; /*"Bad document handle."*/
        internal const int ERR_DOCHANDLETABLEFULL = 7351;   /*"Document handle table is full."*/
        internal const int ERR_USERHASNOLOCKS = 7352;   /*"User does not have title locks."*/
        internal const int ERR_BADIMAGEFILEHANDLE = 7353;   /*"Bad image or text file handle."*/
        internal const int ERR_FILE_NOTEXIST = 7360;    /*"File does not exist."*/
        internal const int ERR_FILE_OPEN = 7361;        //"Open disk file failed."
        internal const int ERR_FILE_ACCESS = 7362;      //"File access denied."
        internal const int ERR_FILE_INVALIDHANDLE = 7363;   /*"Invalid  handle for file. Cannot do file operation. "*/
        internal const int ERR_FILE_READ = 7364;        /*"Read error.  Could not read data from file."*/
        internal const int ERR_FILE_WRITE = 7365;       /*"Write error.  Could not write data to file."*/
        internal const int ERR_FILE_CREATE = 7366;      /*"Could not create file. Database defined in DBSETUP.INI may not exist."*/
        internal const int ERR_FILE_DELETE = 7367;      /*"Could not delete  file."*/
        internal const int ERR_FILE_SEEK = 7368;        /*"Could not set file pointer to specified position in file."*/
        internal const int ERR_FILE_COPY = 7369;        /*"File copy error."*/
        internal const int ERR_DATA_NOTEXIST = 7370;    /*"Data does not exist."*/
        internal const int ERR_DATA_OPEN = 7371;        /*"Could not open data."*/
        internal const int ERR_DATA_ACCESS = 7372;      /*"Cannot access data.  User may not have permissions."*/
        internal const int ERR_DATA_READ = 7373;        /*"Cannot read data."*/
        internal const int ERR_DATA_WRITE = 7374;       /*"Cannot write data."*/
        internal const int ERR_DATA_CREATE = 7375;      /*"Cannot create data."*/
        internal const int ERR_DATA_DELETE = 7376;      /*"Cannot delete data. The resource may be denying access."*/
        internal const int ERR_DATA_VERSION = 7377;     /*"Wrong revision of stored data."*/
        internal const int ERR_DATA_CONTINUATION = 7378;    /*"Continuation record not found."*/
        internal const int ERR_DATA_BUFFERSIZE = 7379;  /*"Hint buffer size smaller than size required for master record. "*/
        internal const int ERR_EXCLUSION_NOTEXIST = 7380;   /*"Exclusion file has been moved or deleted."*/
        internal const int ERR_LOCKED = 7390;       /*"Volume${ID/Name} is locked by<Trustee For Pending Transaction>.  Please contact the owner of the lock or the administrator for assistance."*/
        internal const int ERR_OBJECT_MODIFIED = 7391;  /*"File or folder ${ID/Name} has been modified by another user. "*/
        internal const int ERR_PLOCKED = 7392;      /*"Volume${ID/Name} is locked by home.<Trustee Name> for pending transaction from<Machine Address>. Please contact the owner of the lock or the administrator for assistance."*/
        internal const int ERR_INVALID_LOCK = 7393; /*"Lock validation failed -- the lock index or lock count is invalid for this object."*/
        internal const int ERR_NO_LOCK = 7394;      /*"No lock found when a lock is required for this operation."*/
        internal const int ERR_COMMENT_TOO_LONG = 7395; /*" Comment too long. Reduce the number of attributes. "*/
        internal const int ERR_LOCATIONS_NOTEXIST = 7400;/* "Locations associated with this Trustee were not found"*/
        internal const int ERR_LOCATIONS_PARTIAL = 7401;/* "Could not search locations for ${Trustee} -- path specified was too long"*/
        internal const int ERR_LOCATIONS_DELETE = 7402; /* "Could not delete locations for ${Trustee}"*/
        internal const int ERR_LOCATIONS_BAD = 7403;        /*"Invalid location data found."*/
        internal const int ERR_CHARNOTONPAGE = 7410;    /*"Character%U does not exist in current document.  Please select text from the current pages of the document and/or adjust the pages that are displayed by System Preferences."*/
        internal const int ERR_PAGEINFONOTEXIST = 7411; /*"Page info not found for page%D. Please reselect text on the  current page and/or adjust the pages are that are displayed by System Preferences."*/
        internal const int ERR_PAGESTATCORRUPT = 7412;  /*"Database may be corrupted - page stats do not exist for page%D. Please reselect text and/or adjust the pages that are displayed by System Preferences."*/
        internal const int ERR_WOF_DATAOVERRUN = 7420;  /*"Data overrun while loading data members."*/
        internal const int ERR_BADVOLUMEGRABHANDLE = 7430;  /*"Bad volume grab handle."*/
        internal const int ERR_VOLUMEGRABHANDLETABLEFULL = 7431;    /*"Volume grab handle table is full."*/
        internal const int ERR_DIRECTORYTOODEEP = 7432; /*"Directory is too deep, exceeds 15 levels."*/
        internal const int ERR_DIRECTORYCOPYDONE = 7433;    /*"Directory was copied successfully."*/
        internal const int ERR_BRIEFCASE_UNZIP_FAILED = 7434;   /*"Unable to decompress briefcase.   This briefcase may only be imported using Windows 98 Second Edition/NT/2000/XP."*/
        internal const int ERR_AUDITINITFAILED = 7440;  /*"Unable to initialize this repository for auditing, it might already be initialized."*/
        internal const int ERR_AUDIT_COMPRESSDICTIONARY = 7441; /*"Encountered an error while trying to compress a dictionary."*/
        internal const int ERR_AUDIT_COMPRESS = 7442;   /*"Encountered an error while trying to compress an audit object."*/
        internal const int ERR_AUDIT_WRITE_FILE = 7443; /*"Encountered an error while trying to write an audit object to a file."*/
        internal const int ERR_AUDIT_INVALID_REASON = 7444; /*"Invalid Audit Reason Code specified.  The Audit Reason Code was not found in the database."*/
        internal const int ERR_AUDITARCHIVERBUSY = 7445;    /*"Audit Archive engine is currently busy."*/
        internal const int ERR_AUDITARCHIVETIMER = 7446;    /*"Audit Archive timer has been reset.  Will check database busy interval seconds later."*/
        internal const int ERR_FSCREATE = 7453; /*"Client SDK Server failed to create a system folder (for displaying emails) under an email volume."*/
        internal const int ERR_ODBC_ALLOCATION = 7460;  /*"ODBC allocation error occurred."*/
        internal const int ERR_ODBC_CONNECT = 7461;     /*"ODBC connection error occurred."*/
        internal const int ERR_ODBC_DRIVERMANAGER = 7462;   /*"ODBC driver manager error occurred."*/
        internal const int ERR_ODBC_DUPLICATE = 7463;   /*"Database already exists."*/
        internal const int ERR_INVALIDMDFPATH = 7470;   /*"Invalid path for master data file. Path must be for server."*/
        internal const int ERR_INVALIDDATABASEPATH = 7471;  /*"Invalid path for database name.  Path must be for server."*/
        internal const int ERR_DATADATABASENOTDETACHDELETED = 7472; /*"No database at specified path was detached deleted."*/
        internal const int ERR_DETACHDELETEDATABASE = 7473; /*"Error detach deleting database."*/
        internal const int ERR_XMLBADATTRIBUTEVALUE = 7480; /*"Invalid attribute value for XML element."*/
        internal const int ERR_DELETERECSERIES = 7490;  /*"Cannot delete record series that has child objects with status other than pending."*/
        internal const int ERR_OBJECT_NOT_RECFOLDER = 7491; /*"Entry[%D/%D]is not a record folder."*/
        internal const int ERR_PERMANENT = 7492;    /*"Permanent records cannot be edited, deleted, or checked out."*/
        internal const int ERR_DUPSERIESCODE = 7493;    /*"A series with this code already exists.  Codes must be unique."*/
        internal const int ERR_ALREADYCUTOFF = 7494;    /*"Folder[%D/%D]is already cutoff."*/
        internal const int ERR_NOTELIGIBLEFORDISP = 7495;   /*"Folder[%D/%D]is not eligible for disposition."*/
        internal const int ERR_ONLY_RECFOLD_DIRECT_UNDER_RS = 7496; /*"Trustee[%D]: All records and folders that are immediate subfolders of a record series must be record folders."*/
        internal const int ERR_RECORD_NOT_HERE = 7497;  /*"Folder[%D/%D]is not currently available on this server."*/
        internal const int ERR_TRANSFER_NOTFOUND = 7498;    /*"Disposition Schedule[%D]has no active transfer."*/
        internal const int ERR_DUPLICATE_LOC = 7499;    /*"Location[%D]has multiple instances.  Unable to edit."*/
        internal const int ERR_VERGROUP_NOTEXIST = 7500;    /*"Versioning group file has been moved or deleted."*/
        internal const int ERR_VERGROUP_DUPLICATE = 7501;   /*"Duplicate versioning group id."*/
        internal const int ERR_VERGROUP_VER_NOTEXIST = 7502;    /*"Versioning group version file not found."*/
        internal const int ERR_VERGROUP_DOC_NOTEXIST = 7503;    /*"Versioning group document file not found."*/
        internal const int ERR_VERGROUP_BADVER = 7504;  /*"Verions group error."*/
        internal const int ERR_MLS_INVALID_COMPARTMENT = 7510;  /*"Invalid MLS Compartment specified."*/
        internal const int ERR_MLS_INVALID_CLASSIFICATION = 7511;   /*"Invalid MLS Classification specified."*/
        internal const int ERR_MLS_OOB_CLASSIFICATION = 7512;       /*"The specified Classification was out of bounds for the Classification Scheme of the object."*/
        internal const int ERR_MLS_CONTAINER = 7513;    /*"Containment error:  Inherited clearances could not be computed."*/
        internal const int ERR_MLS_BAD_CLASS_ORDER = 7514;  /*"Classifications out of order.  Make sure minimum privilege level is less than maximum privilege level."*/
        internal const int ERR_MLS_DUPLICATE_COMPARTMENT = 7515;    /*"Duplicate compartment name.  Compartment names should be unique across the whole system."*/
        internal const int ERR_MLS_DUPLICATE_CLASSIFICATION = 7516; /*"Duplicate classification name."*/
        internal const int ERR_VOLUME_MARK_READ_ONLY = 7520;    /*"The volume could not be marked read-only.  It probably wasn't exported yet."*/
        internal const int ERR_VOLUME_INUSE = 7521; /*"The volume is in use. Cannot delete volume. Please close any edited records on this volume."*/
        internal const int ERR_VOLUMEATTACH = 7522; /*"The volume is under migration, attaching is not allowed."*/
        internal const int ERR_VOLUME_EXPORT = 7523;    /*"The volume is up-to-date.  No need to export again."*/
        internal const int ERR_VOLUME_BADNAME = 7524;   /*"Invalid volume name."*/
        internal const int ERR_SET_EVENT = 7525;        /*"The event date cannot be modified while a policy is cutting off the folder."*/
        internal const int ERR_DESCRIP_TOOLONG = 7526;  /*"The description is too long"*/
        internal const int ERR_RECORDSERIES_UNDER_ROOTH = 7527;  /*"Fail to add template[<%I>]to the folder <%I>. Record series can only be applied to records administration folder and subfolders. "*/
        internal const int ERR_RECORDFOLDER_ONLY_UNDER_SERIES = 7528;   /*"Fail to add template[<%I>]to the folder <%I>. Record folder can only be applied to record series and subfolders"*/
        internal const int ERR_REMOVE_LASTREVIEWDATE = 7529;    /*"Last review date cannot be deleted from a cutoff folder."*/
        internal const int ERR_RELTYPE_DOES_NOT_EXIST = 7530;   /*"Supersede relationship file not found."*/
        internal const int ERR_RELTYPE_DUPLICATE = 7531;        /*"Duplicate supersede relationship."*/
        internal const int ERR_CHECK_PROP = 7532;       /*"Action cannot be completed. Please reload the folder, ensure Edit authority, and try again."*/
        internal const int ERR_FOLDER_CLOSE = 7533;     /*"Action error. Please reload the folder and ensure authority."*/
        internal const int ERR_RECFOLDER_NOMOVE = 7534;     /*"Cannot move the record folders out of the current containment"*/
        internal const int ERR_ENTRYTAG_NOT_EXIST = 7540;   /*"The entry tag file does not exist."*/
        internal const int ERR_ENTRYTAG_DUPLICATE = 7541;   /*"Duplicate entry tags."*/
        internal const int ERR_ENTRYTAG_INUSE = 7542;   /*"The entry tag is used by many entries."*/
        internal const int ERR_ENTRYTAG_CRUD = 7543;        /*"Action cannot be completed.  Please ensure the entry tag is not in use and try again."*/
        internal const int ERR_RENDITION_NOTEXIST = 7550;   /*"The rendition file is not found."*/
        internal const int ERR_QUEUE_ELECDOC = 7560;        /*"The electronic file linked to the document does not exist.  Cannot drag and drop the document."*/
        internal const int ERR_CONNECTION_NOT_FOUND = 7570; /*"The connection specified is invalid. The connection may have been closed by the user or terminated by the administrator, or the server might have gone down. Please log in again."*/
        internal const int ERR_INVALID_WIN_ACCOUNT = 7571;  /*"The windows trustee account specified does not exist on the specified domain/machine"*/
        internal const int ERR_INVALID_WIN_ACCOUNT_TYPE = 7572; /*"The windows trustee account is a group, service based account, or another invalid type."*/
        internal const int ERR_DUPLICATE_WIN_USER = 7573;   /*"The specified Windows trustee account is already mapped to another Obnevio trustee."*/
        internal const int ERR_ACCESS_WIN_USER = 7574;      /*"The account credential authenticating the server to use Windows trustee accounts may have expired or changed. Please contact administrator and try again later."*/
        internal const int ERR_PASSWORD_TEMP_CHANGE_CONFLICT = 7575;        /*"The current administrator is not authorized to change passwords of temporarily disabled users."*/
        internal const int ERR_PASSWORD_RESTRICTIONS_BLANK_CONFLICT = 7576; /*"Obnevio users with blank passwords are exempt from password restrictions. Either remove the blank password or disable the restrictions."*/
        internal const int ERR_ANN_UNKNOWN = 7580;      /*"Unknown annotation id."*/
        internal const int ERR_STAMP_INVALID = 7581;    /*"One or more stamp annotations associated with this request could not be found. Please contact the System Administrator. Please make sure you have the latest version of the Client SDK."*/
        internal const int ERR_THMB_GEN = 7582;     /*"Unable to generate thumbnail data.  Document's electronic file is missing."*/
        internal const int ERR_STAMP_DUPLICATE = 7583;  /*"An annotation with the same name (%S) already exists."*/
        internal const int ERR_PARAM_UNRECOGNIZED = 7590;   /*"The specified preference name is unsupported."*/
        internal const int ERR_PARAM_VALUE = 7591;      /*"The value submitted for this preference is invalid."*/
        internal const int ERR_PARAM_SCOPE = 7592;      /*"This preference cannot be specified because the user has equal or greater privilege."*/
        internal const int ERR_PARAM_SAVE = 7593;       /*"This preference cannot be saved."*/
        internal const int ERR_VOLUME_CANNOT_EXPORT_LOGICAL = 7600;     /*"The system cannot export a logical volume.  It must be already exported."*/
        internal const int ERR_VOLUME_TARGET_FULL = 7601;   /*"Cannot export a volume to a target volume that is too small to hold the contents."*/
        internal const int ERR_VOLUME_TARGET_NOT_EMPTY = 7602;  /*"Cannot export a volume to a target volume that has existing contents."*/
        internal const int ERR_VOLUME_MAXSIZE_RANGE = 7604; /*"Max size range must be non-negative and less than 2048."*/
        internal const int ERR_CRYPTO_FAILED = 7610;    /*"Domain password authentication failed. Please check your password."*/
        internal const int ERR_CRYPTO_KEY_NOT_FOUND = 7611; /*"Incompatible version of server key file."*/
        internal const int ERR_CRYPTO_INVALID_SERVER_SIGNATURE = 7612;  /*"Invalid server signature."*/
        internal const int ERR_CRYPTO_INVALID_SIGNATURE = 7613; /*"Invalid server signature."*/
        internal const int ERR_SERVER_KEY_FILE_MISSING = 7614;  /*"Server key file cannot be found. Please contact administrator."*/
        internal const int ERR_SERVER_KEY_ACCESS_DENIED = 7615; /*"Server key file cannot be accessed. Please contact administrator."*/
        internal const int ERR_SERVER_KEY_PROTECTION_FAILED = 7616; /*"System could not protect sensitive content. Please try again later."*/
        internal const int ERR_CRYPTO_KEY_CORRUPT = 7617;   /*"Server key file is corrupted. Please contact administrator."*/
        internal const int ERR_SERVER_KEY_FINGERPRINT_MISMATCH = 7618;  /*"Server key file cannot be recognized. Please contact administrator."*/
        internal const int IDXERR_FAIL = 7801;      /*"Catchall error.  This type of error occurs only if you have damaged the software installation.  Try re-installing."*/
        internal const int IDXERR_CORRUPT = 7802;   /*"Database files are corrupt which has led to the data inside the database becoming inconsistent.  If this happens often, check to see if something is changing the files at the same time the indexing server is writing to them."*/
        internal const int IDXERR_BADNOISE = 7803;  /*"A user-specified list of documents to exclude from the search is invalid, probably because the specified query has a different page length than the one used in creating the exclusion file or the exclusion file has been modified."*/
        internal const int IDXERR_DISKFULL = 7805;  /*"Disk is full.  Please check if there is enough space along the path specified in the windows registry under the SDK Database Path.  The registry database path can also be accessed through Bench. "*/
        internal const int IDXERR_FILEERROR = 7806; /*"Database files are corrupt.  Try to rebuild the database.  If this problem persists, contact Obnevio tech support. "*/
        internal const int IDXERR_DELETED = 7807;   /*"The query failed because the database has been modified by the administrator since you have started the search."*/
        internal const int IDXERR_TOOMANYVERSIONS = 7808;   /*"Too many index client SDK sessions.  If you are using the Telephone Server, please reduce the value in the TELSRV.INI from 250 to the minimum sessions that is required.  Please shutdown the dbmsmmr.exe after 1 min of inactivity, so that the sessions are not out of sync. "*/
        internal const int IDXERR_BTABLEFULL = 7809;    /*"Btree Table is full.  Please Rebuild your Database."*/
        internal const int IDXERR_NOTOPEN = 7810;   /*"Database files are being accessed before they have been opened properly.  Contact Obnevio support if you think you have followed all of the instructions carefully."*/
        internal const int IDXERR_USERCANCEL = 7811;    /*"The query was cancelled by the user."*/
        internal const int IDXERR_INDEXNOTOPEN = 7812;      /*"The index database has not been opened for queries.  Please contact Obnevio support if you think you have followed all of the instructions carefully."*/
        internal const int IDXERR_NOTEXT = 7813;    /*"Tried to open a text stream from a document that does not contain any text or cannot be found."*/
        internal const int IDXERR_OPENDOCUMENTFAILED = 7814;    /*"A Request to open a document was denied.  This could be because the document has been deleted, or because a network failure has occurred."*/
        internal const int IDXERR_LINKFAILED = 7816;    /*"Could not link an electronic document to the indexed database.  Make sure that you are linking an ASCII file.  Any other text format may not be searchable.  Possible, this file is an Office 97 document.  Please install Office 97 hotfix from www.Microsoft.com. "*/
        internal const int IDXERR_BADSHANDLE = 7817;    /*"Tried to pass the indexing completed status without waiting to use the previous one.  If you are sure you have not, please contact Obnevio support."*/
        internal const int IDXERR_HITFILEFAILED = 7818; /*"Indexed files are corrupt.  Please contact Obnevio tech support. "*/
        internal const int IDXERR_WORDOFFSETFILEFAILED = 7819;  /*"Word Offset Files are corrupt.  Try to rebuild the database.  If this problem persists, contact Obnevio tech support."*/
        internal const int IDXERR_DOCNOTFULLYINDEXED = 7820;    /*"Document was not fully indexed; either because it is too large or the word count number has been exceeded. Search results may not include all of this document's contents. "*/
        internal const int IDXERR_INDEXBUSY = 7821; /*"The Indexing engine is currently processing the indexing command that is submitted."*/
        internal const int IDXERR_UNKNOWNSWAP = 7822;   /*"An unknown swap action was received.  Damage to your software installation has occurred or Contact Obnevio support if you think you have followed all of the instructions carefully."*/
        internal const int IDXERR_BADFILE = 7823;   /*"The temporary file listing all the paths for document conversions is corrupt.  Check your disk space or Contact Obnevio support if you think you have followed all of the instructions carefully."*/
        internal const int IDXERR_CREATE = 7824;    /*"Database files not found.  Damage to your software installation has occurred.  Try re-installing. "*/
        internal const int IDXERR_OPEN = 7825;      /*"Unable to open database.  Check to see if the database files are corrupt or damaged. Contact Obnevio support if you think you have followed all of the instructions carefully."*/
        internal const int IDXERR_ACCESS = 7826;    /*"Unable to open or access files from the database.  Check to see if the database files are corrupt or damaged. Contact Obnevio support if you think you have followed all of the instructions carefully. "*/
        internal const int IDXERR_NOENT = 7827;     /*"Could not open the database.  Check to see if the database files are corrupt or damaged. Contact Obnevio support if you think you have followed all of the instructions carefully."*/
        internal const int IDXERR_NOTFOUND = 7828;  /*"The search did not find the document with the ID submitted. This could be because the document has numbered pages and the ID given is not the correct ID or, the document has not been indexed. "*/
        internal const int IDXERR_DEADTHREAD = 7830;    /*"The query engine has aborted the query due to a serious error in the query engine itself (such as a memory error).  Please contact Obnevio support if you have not traced this to a query problem that you have made or configuration problem that you have made. "*/
        internal const int IDXERR_BADSWRHANDLE = 7831;  /*"Error freeing thread - indexing engine internal error.  Please contact Obnevio support if you have not traced this to a database access problem caused by you. "*/
        internal const int IDXERR_SEMAPHORETIMEOUT = 7832;  /*"The search has been stopped because the internal-memory locking has timed out with no response from within the query engine.  Please check to see if there are other directories with the same query running that are older and using processor resource, or if the computer is too busy with other processes. "*/
        internal const int IDXERR_EXCLUDEREBUILD = 7833;    /*"The search has been stopped because the internal-memory lock caused a rehash, however, the time has exceeded the user-determined time limit (usually 900 seconds or 15 minutes). "*/
        internal const int IDXERR_SEARCHBUSY = 7834;    /*"The query engine is busy performing another search on the same user client session."*/
        internal const int IDXERR_SYNTAX = 7851;    /*"The query could not be interpreted.  Possibly some part of the BRS syntax is missing or incomplete.  Check the manual for a description of the syntax."*/
        internal const int IDXERR_PARSE = 7852; /*"The query failed to parse because of a duplicate operational factor which is not allowed. "*/
        internal const int IDXERR_NOSTACK = 7854;   /*"The query engine was unable to allocate memory for query parsing."*/
        internal const int IDXERR_MISSINGQUOTE = 7855;  /*"The query could not be interpreted.  Possibly some part of the BRS syntax is missing or incomplete.  Check the manual for a description of the syntax."*/
        internal const int IDXERR_NODISTANCE = 7856;    /*"The \"within 0\" search operator is not supported.  Please use the and operator (examples: \"hello and goodbye\" \"hello & goodbye\") or \"within 1.\" (example: \"hello within 1. goodbye\")  "*/
        internal const int IDXERR_INVALIDCHAR = 7857;   /*"An invalid character was found in the search query. "*/
        internal const int IDXERR_EXTRANOT = 7858;  /*"The query failed to parse because it contains an extra NOT.  Within a query expression, the NOT term can only be used with the AND term."*/
        internal const int IDXERR_MISSINGHIGH = 7859;   /*"An opening parenthesis is missing a closing complement.  Please check to see if each opening parenthesis \"(\" has a complementing closing parenthesis \")\"."*/
        internal const int IDXERR_BADLEFT = 7860;   /*"A closing parenthesis does not have a complementing opening parenthesis.  Please check to see if each closing parenthesis \")\" has a complementing opening parenthesis \"(\"."*/
        internal const int IDXERR_BADEND = 7861;    /*"The query was missing an operator after a closing quote, closing parenthesis, or operator (examples: (A or B) C must be (A or B) and C, \"McProduce\" 'word' must be: \"McProduce\" and 'word' )."*/
        internal const int IDXERR_BADAND = 7862;    /*"The AND operator (&) is missing one or two terms; the operator (&) exists without terms on both sides."*/
        internal const int IDXERR_BADOR = 7863; /*"The OR operator (|) is missing one or two terms; the operator (|) exists without terms on both sides."*/
        internal const int IDXERR_BADNOT = 7864;    /*"The NOT operator (!) is missing one or two terms; the operator (!) exists without terms on both sides (example: A & B ! C must be A & B & ! C). "*/
        internal const int IDXERR_BADRT = 7865; /*"The guard setting of \"within\" is not valid.  Guard setting must follow the range operator \""*/
        internal const int IDXERR_BADFOP = 7866;    /*"A field, the proximity operator (within), or the phonic, parts, or count setting can only be applied to single terms (examples: (file) within 4 \"word one\", (file) \"word one\" \"word two\" within 3. ('phonic' others), (count 3) (regular ocr),(format:doc 'table')  is wrong - must be (file) within 4 (\"word one\" \"word two\"))."*/
        internal const int IDXERR_BADWITHIN = 7867; /*"Proximity must be a number (example: within 4 \"two words\", not within four \"two words\")."*/
        internal const int IDXERR_RPMISMATCH = 7868;    /*"The right field parenthesis is missing."*/
        internal const int IDXERR_LPMISMATCH = 7869;    /*"The left field parenthesis is missing."*/
        internal const int IDXERR_RBMISMATCH = 7870;    /*"The right field brace is missing."*/
        internal const int IDXERR_LBMISMATCH = 7871;    /*"The left field brace is missing."*/
        internal const int IDXERR_BADTEMPLATE = 7872;   /*"The template chosen does not exist."*/
        internal const int IDXERR_BADFIELD = 7873;  /*"The search query is referring to a field that does not exist or the syntax for the field name is incorrect."*/
        internal const int IDXERR_BADPATH = 7874;   /*"The search query is referring to a volume that does not exist or the syntax for the volume path is incorrect."*/
        internal const int IDXERR_BADID = 7875; /*"Index query specifies a non-integer value as an integer."*/
        internal const int IDXERR_BADFIELDVALUE = 7876; /*"The search query field contains a value that is incorrect."*/
        internal const int ERR_LOC_USED = 7880; /*"Cannot edit or delete locations because someone has the location part of a document selected.  Please wait for the user to finish"*/
        internal const int ERR_LOC_NOTEXIST = 7881; /*"Locations file has been moved or deleted."*/
        internal const int ERR_CYCLEDEF_NOTEXIST = 7882;    /*"Cycle default file has been moved or deleted."*/
        internal const int ERR_CYCLEDEF_DUPLICATE = 7883;   /*"Duplicate cycle default."*/
        internal const int ERR_CYCLE_NOTEXIST = 7884;   /*"Cycle file has been moved or deleted."*/
        internal const int ERR_CYCLE_DUPLICATE = 7885;  /*"Duplicate cycle."*/
        internal const int ERR_CYCLE_USED = 7886;   /*"Cannot edit or delete storage medium cycle because someone has the cycle selected.  Please wait for the user to finish"*/
        internal const int ERR_FOLDER_OPEN = 7887;      /*"Folder is already open.  Please close the folder to change the information.  "*/
        internal const int ERR_FREEZE_ENTRY = 7888;     /*"Cannot freeze entry."*/
        internal const int ERR_CUTOFF_FOLDER = 7889;    /*"Cutoff folder error."*/
        internal const int ERR_SET_LASTREVIEWDATE = 7890;   /*"Cannot set last review date on a cutoff folder."*/
        internal const int ERR_REASON_REQUIRED = 7911;  /*"All administrative actions require a textual reason that is stored in the audit trail. "*/
        internal const int ERR_UNFREEZE_ENTRY = 7912;   /*"Cannot unfreeze entry."*/
        internal const int ERR_INVALID_CUTOFF_CRITERIA = 7920;  /*"Invalid Cutoff criteria."*/
        internal const int ERR_INVALID_RETENTION_SCHEDULE = 7921;   /*"Invalid Retention Schedule."*/
        internal const int ERR_SET_LOCATION = 7922;     /*"Unable to set location."*/
        internal const int ERR_DUP_COFFCRIT = 7923;     /*"Duplicate Cutoff Criteria."*/
        internal const int ERR_COFFCRIT_INUSE = 7924;   /*"Cutoff Criteria is in use."*/
        internal const int ERR_FREEZE_NOT_FOUND = 7925; /*"Freeze Not Found."*/
        internal const int ERR_FROZEN = 7926;       /*"Record is frozen."*/
        internal const int ERR_DUP_RETSCHED = 7927;     /*"Duplicate Retention Schedule"*/
        internal const int ERR_RETSCHED_INUSE = 7928;   /*"Retention Schedule is in use."*/
        internal const int ERR_DEL_FILING_DATE = 7929;  /*"Cannot delete Filing Date."*/
        internal const int ERR_INVALID_FILING_DATE = 7930;  /*"Invalid Filing Date."*/
        internal const int ERR_EMPTY_CYCLE = 7931;      /*"Record can not be moved to an empty cycle."*/
        internal const int ERR_TRANSFER_IN_USE = 7932;  /*"Final Disposition cannot be changed because Exports or Transfers are in progress on this record folder."*/
        internal const int ERR_NOT_SUPERSEDED = 7933;   /*"Object is Not Superseded"*/
        internal const int ERR_RETSCHED_REQSUPERSEDED_CHECK = 7934; /*"Retention Schedule requires checking Superseded if superseded versions are considered for disposition."*/
        internal const int ERR_RETSCHED_SELF_ALTERNATE = 7935;  /*"Superseded Alternate Retention Schedule refers to itself."*/
        internal const int ERR_RETSCHED_NESTED_ALTERNATE = 7936;    /*"Nested Superseded Alternate Retention Schedules not allowed."*/
        internal const int ERR_EVENT_NOTEXIST = 7937;   /*"Supersede relationship event does not exist."*/
        internal const int ERR_BUILTIN_LINKTYPE_NO_DELETE = 7938;   /*"Cannot delete built-in Superseded Link Type."*/
        internal const int ERR_EVENT_IN_USE = 7939;     /*"Event could not be deleted because other record objects are using this event."*/
        internal const int ERR_DELETE_EVENTDATE = 7990; /*"Cannot delete Event Date."*/
        internal const int ERR_GET_DISP = 7991;     /*"Cannot obtain the final disposition of the Record Folder."*/
        internal const int ERR_CONFIRMTRANSFER = 7992;  /*"Cannot confirm the record folder transfer.  Please wait until the transfer is completed."*/
        internal const int ERR_INVALID_HOLDDURATION = 7993; /*"Invalid date duration. "*/
        internal const int ERR_INVALID_DISPTYPE = 7994; /*"Invalid disposition type."*/
        internal const int ERR_GET_ELIGDATE = 7995;     /*"Cannot calculate scheduled eligibility date."*/
        internal const int ERR_FINAL_DISPOSITION = 7996;    /*"Final disposition has expired.  Record Folder transfer or destroy is scheduled."*/
        internal const int ERR_SERIES_NOTEXIST = 7997;  /*"The record series does not exist. "*/
        internal const int ERR_NOFILES_AT_LOCATION = 7998;  /*"No files exist in this series at this location. "*/
        internal const int ERR_RECORDS_NOTEXIST = 7999; /*"The record folder does not exist.  "*/
        #endregion

        #region ***    LFCR Constants    ***
        /// <summary>
        /// This value is also the boundary in LookupObnevioErrorMessage between "MSG" and "ERR"
        /// resource names. Changing it renames the resources looked up for every code near the
        /// boundary.
        /// </summary>
        internal const int LFCR_E_INVALID_OPERATION = 9000;
        internal const int LFCR_E_ENTRY_NOT_FOUND = 9001;
        internal const int LFCR_E_ALREADY_EXISTS = 9002;
        internal const int LFCR_E_ENTRY_NO_RENDITION = 9003;
        internal const int LFCR_E_IO = 9004;
        internal const int LFCR_E_VOL_READONLY = 9005;
        internal const int LFCR_E_VOL_NOT_FOUND = 9006;
        internal const int LFCR_E_PATH_TOO_LONG = 9007;
        internal const int LFCR_E_DATABASE = 9008;
        internal const int LFCR_E_NO_SPACE = 9009;
        internal const int LFCR_E_BAD_AUTH = 9010;
        internal const int LFCR_E_ACCT_LOCKED = 9011;
        internal const int LFCR_E_TRUSTEE_NOT_FOUND = 9012;
        internal const int LFCR_E_ACCESS_DENIED = 9013;
        internal const int LFCR_E_ENTRY_LOCKED = 9014;
        internal const int LFCR_E_PSET_NOT_FOUND = 9015;
        internal const int LFCR_E_PROP_NOT_FOUND = 9016;
        internal const int LFCR_E_PROP_BAD_VALUE = 9017;
        internal const int LFCR_E_REPOSITORY_NOT_FOUND = 9018;
        internal const int LFCR_E_INVALID_NAME = 9019;
        internal const int LFCR_E_OUT_OF_RANGE = 9020;
        internal const int LFCR_E_PAGE_NOT_FOUND = 9021;
        internal const int LFCR_E_VOL_BUSY = 9022;
        internal const int LFCR_E_PSET_BUSY = 9023;
        internal const int LFCR_E_PROP_BUSY = 9024;
        internal const int LFCR_E_REPOSITORY_CONFIG = 9025;
        internal const int LFCR_E_VOL_CORRUPT = 9026;
        internal const int LFCR_E_PASSWORD_FORBIDDEN = 9027;
        internal const int LFCR_E_MISSING_DATA = 9028;
        internal const int LFCR_E_MAX_REPOSITORIES = 9029;
        internal const int LFCR_E_MAX_SESSIONS = 9030;
        internal const int LFCR_E_MAX_VOLUMES = 9031;
        internal const int LFCR_E_MAX_PROP = 9032;
        internal const int LFCR_E_MAX_DEPTH = 9033;
        internal const int LFCR_E_MAX_ENTRIES = 9034;
        internal const int LFCR_E_SESSION_BUSY = 9035;
        internal const int LFCR_E_UNKNOWN = 9036;
        internal const int LFCR_E_INVALID_SESSION = 9037;
        internal const int LFCR_E_INVALID_HANDLE = 9038;
        internal const int LFCR_E_MULTISTATUS = 9039;
        internal const int LFCR_E_INSUFFICIENT_BUFFER = 9040;
        internal const int LFCR_E_MAX_PROPSET = 9041;
        internal const int LFCR_E_REQUEST_TIMEOUT = 9042;
        internal const int LFCR_E_DBCONN = 9043;
        internal const int LFCR_E_INVALID_VOL_PATH = 9044;
        internal const int LFCR_E_OBJECT_LOCKED = 9045;
        internal const int LFCR_E_INVALID_REPOSITORY = 9046;
        internal const int LFCR_E_MODIFIED_SINCE = 9047;
        internal const int LFCR_E_INVALID_SID = 9048;
        internal const int LFCR_E_SELF_TERMINATION = 9049;
        internal const int LFCR_E_INVALID_COLUMN = 9050;
        internal const int LFCR_E_INVALID_OPERATION_IDENTIFIER = 9051;
        internal const int LFCR_E_OPERATION_CANCELED = 9052;
        internal const int LFCR_E_INSUFFICIENT_SPACE = 9053;
        internal const int LFCR_E_FAILED_DEPENDENCY = 9054;
        internal const int LFCR_E_LOGICAL_VOL_IO = 9055;
        internal const int LFCR_E_MOUNT_VOL = 9056;
        internal const int LFCR_E_INVALID_XML = 9057;
        internal const int LFCR_E_OBJECT_DELETED = 9058;
        internal const int LFCR_E_SHARING_VIOLATION = 9059;
        internal const int LFCR_E_ANN_NOT_FOUND = 9060;
        internal const int LFCR_E_FOLDER_NOT_EMPTY = 9061;
        internal const int LFCR_E_PRECOND_FAILED = 9063;
        internal const int LFCR_E_TOO_MANY_ANNOTATIONS = 9064;
        internal const int LFCR_E_ANNOTATION_MISMATCH = 9065;
        internal const int LFCR_E_MISSING_REQUIRED_PROPERTY = 9066;
        internal const int LFCR_E_SESSION_TERMINATED = 9067;
        internal const int LFCR_E_SHORTCUT_VIOLATION = 9068;
        internal const int LFCR_E_MISSING_SQL = 9069;
        internal const int LFCR_WBEM_ERROR = 9070;
        internal const int LFCR_WBEM_NAMESPACE = 9071;
        internal const int LFCR_E_PROP_COND_NOT_SATISFIED = 9072;
        internal const int LFCR_E_PASSWORD_LOGIN_FORBIDDEN = 9073;
        internal const int LFCR_E_PASSWORD_CHANGE_FORBIDDEN = 9074;
        internal const int LFCR_E_PASSWORD_EXPIRED = 9075;
        internal const int LFCR_E_PASSWORD_TEMP_EXPIRED = 9076;
        internal const int LFCR_E_TAG_NOT_FOUND = 9077;
        internal const int LFCR_E_TAG_NOT_SECURE = 9078;
        internal const int LFCR_E_DBPROP_NOT_FOUND = 9079;
        internal const int LFCR_E_TRUSTEE_ATTR_NOT_FOUND = 9080;
        internal const int LFCR_E_MAX_NOTIFICATION_REGISTRATION = 9081;
        internal const int LFCR_E_INVALID_CALLBACK_ID = 9082;
        internal const int LFCR_S_NO_OVERLAPPED_IO = 9083;
        internal const int LFCR_E_SYNTAX = 9084;
        internal const int LFCR_E_UNRECOGNIZED_CHARACTER = 9085;
        internal const int LFCR_E_UNRECOGNIZED_IDENT = 9086;
        internal const int LFCR_E_MULTIPLE_CONTAINS_EXPRS = 9087;
        internal const int LFCR_E_TYPE_MISMATCH = 9088;
        internal const int LFCR_E_AMBIGUOUS_COLUMN = 9089;
        internal const int LFCR_E_WRONG_ARITY = 9090;
        internal const int LFCR_E_UNEXPECTED_EOF = 9091;
        internal const int LFCR_E_COPYING_VOLUME_ID = 9092;
        internal const int LFCR_E_INVALID_ID = 9093;
        internal const int LFCR_E_LINK_TYPE_NOT_FOUND = 9094;
        internal const int LFCR_E_ENTRY_LINK_NOT_FOUND = 9095;
        internal const int LFCR_E_STAMP_NOT_FOUND = 9096;
        internal const int LFCR_E_STAMP_READ_ONLY = 9097;
        internal const int LFCR_E_NOT_VERSIONED = 9098;
        internal const int LFCR_E_ALREADY_CHECKED_OUT = 9099;
        internal const int LFCR_E_NOT_CHECKED_OUT = 9100;
        internal const int LFCR_E_NOT_CHECKED_IN = 9101;
        internal const int LFCR_E_VERSION_NOT_FOUND = 9102;
        internal const int LFCR_E_VERSION_LABEL_NOT_FOUND = 9103;
        internal const int LFCR_E_DUPLICATE_WIN_USER = 9104;
        internal const int LFCR_E_SESSION_READ_ONLY = 9105;
        internal const int LFCR_E_INVALID_HTTP_RESPONSE = 9106;
        internal const int LFCR_E_HTTP_ERROR = 9107;
        internal const int LFCR_E_PASSWORDPROTECTOR_FAILURE = 9108;
        internal const int LFCR_E_MOUNT_REPOSITORY = 9109;
        internal const int LFCR_E_WRONG_SCHEMA_VERSION = 9110;
        internal const int LFCR_E_RECMGMT_OBJECT_NOT_FOUND = 9111;
        internal const int LFCR_E_BAD_BRIEFCASE = 9112;
        internal const int LFCR_E_PASSWORD_REUSED = 9113;
        internal const int LFCR_E_SERIES_PARENT = 9114;
        internal const int LFCR_E_INVALID_RM_STATE = 9115;
        internal const int LFCR_E_INVALID_RM_EVENT = 9116;
        internal const int LFCR_E_INELIGIBLE_DISPOSITION = 9117;
        internal const int LFCR_E_PERMANENT = 9118;
        internal const int LFCR_E_PSET_IN_USE = 9119;
        internal const int LFCR_E_TAG_IN_USE = 9120;
        internal const int LFCR_E_KEY_PAIR_NOT_FOUND = 9121;
        internal const int LFCR_E_PSET_IN_USE_RECYCLED = 9122;
        internal const int LFCR_E_BACKGROUND_PURGE = 9123;
        internal const int LFCR_E_TAG_IN_USE_RECYCLED = 9124;
        internal const int LFCR_E_AUDIT_REASON_NOT_FOUND = 9125;
        internal const int LFCR_E_AUDIT_INVALID_REASON = 9126;
        internal const int LFCR_E_TOO_MANY_NAMED_USERS = 9127;
        internal const int LFCR_E_BRIEFCASE_IMPORT_FAILED = 9128;
        internal const int LFCR_E_BRIEFCASE_EXPORT_FAILED = 9129;
        internal const int LFCR_E_VOLUME_OFFLINE = 9130;
        internal const int LFCR_E_SEARCH_ENGINE_CONNECTION_FAILED = 9131;
        internal const int LFCR_E_SEARCH_ENGINE_ERROR = 9132;
        internal const int LFCR_E_TEXT_OUT_OF_RANGE = 9133;
        internal const int LFCR_E_LOC_OUT_OF_RANGE = 9134;
        internal const int LFCR_E_THMB_OUT_OF_RANGE = 9135;
        internal const int LFCR_E_UNKNOWN_QUERY_DIALECT = 9136;
        internal const int LFCR_E_VERGROUP_NOTEXIST = 9137;
        internal const int LFCR_E_VERGROUP_DUPLICATE = 9138;
        internal const int LFCR_E_VERGROUP_VER_NOTEXIST = 9139;
        internal const int LFCR_E_VERGROUP_DOC_NOTEXIST = 9140;
        internal const int LFCR_E_VERGROUP_BADVER = 9141;
        internal const int LFCR_E_SEARCH_ENGINE_RESPONSE_ERROR = 9142;
        internal const int LFCR_E_SEARCH_CONTEXT_HIT_ERROR = 9143;
        internal const int LFCR_E_WORD_FOUND_ERROR = 9144;
        internal const int LFCR_E_REPEATED_CORRELATION_NAME = 9146;
        internal const int LFCR_E_VOLUME_EXISTS = 9147;
        internal const int LFCR_E_INVALID_COLUMN_PREFIX = 9148;
        internal const int LFCR_E_CORRELATION_NAME_CONFLICT = 9149;
        internal const int LFCR_E_EXPOSED_NAME_DUPLICATED = 9150;
        internal const int LFCR_E_AMBIGUOUS_COLUMN_NAME = 9151;
        internal const int LFCR_E_ACCT_LOCKED_UNUSED = 9152;
        internal const int LFCR_E_ACCT_LOCKED_BAD_LOGIN = 9153;
        internal const int LFCR_E_PROP_NOT_COMPATIBLE = 9154;
        internal const int LFCR_E_MISSING_FINAL_QUOTE = 9155;
        internal const int LFCR_E_THUMBNAIL_GEN = 9156;
        internal const int LFCR_E_PASSWORD_CONTAINS_NAME = 9157;
        internal const int LFCR_E_PASSWORD_TOO_SHORT = 9158;
        internal const int LFCR_E_TEMPLATE_FIELD_DATE_TYPE = 9159;
        internal const int LFCR_E_INVALID_SYS_SEARCH_TYPE = 9160;
        internal const int LFCR_E_INVALID_DATE_FORMAT = 9161;
        internal const int LFCR_E_INVALID_DATETIME_FORMAT = 9162;
        internal const int LFCR_E_TEMP_PASSWORD_CONFLICT = 9163;
        internal const int LFCR_E_TEMPLATE_XML_CONFIG = 9164;
        internal const int LFCR_E_SQL_CONNECT = 9165;
        internal const int LFCR_WBEM_INIT_ERROR = 9166;
        internal const int LFCR_E_ENTRY_PLOCKED = 9167;
        internal const int LFCR_E_TOO_MANY_PROPS_IN_PSET = 9168;
        internal const int LFCR_E_SYCH_SEARCH_TIMEOUT = 9169;

        internal const int LFCR_E_DATETIME_OUT_OF_RANGE = 9170;
        internal const int LFCR_E_VERGROUP_LOCKED = 9171;
        internal const int LFCR_E_SET_SELF_PRIVS = 9172;
        internal const int LFCR_E_FREEZE_REASON_REQUIRED = 9173;
        internal const int LFCR_E_FROZEN = 9174;
        internal const int LFCR_E_UNKNOWN_FUNCTION = 9175;
        internal const int LFCR_E_INVALID_FN_ARGS = 9176;
        internal const int LFCR_E_SQL_DRIVER = 9177;

        internal const int LFCR_E_INVALID_TIME_FORMAT = 9178;
        internal const int LFCR_E_LICENSE_MISSING_FEATURE = 9179;
        internal const int LFCR_E_PROP_NO_VAL = 9180;
        internal const int LFCR_E_INVALID_OPERATOR = 9181;
        internal const int LFCR_E_INVALID_SEARCH_HEADER = 9182;
        internal const int LFCR_E_VOL_PERMANENT = 9183;
        internal const int LFCR_E_FREEZE_NOT_FOUND = 9184;
        internal const int LFCR_E_FREEZE_NONRECORD = 9185;
        internal const int LFCR_E_SERIES_CHILD = 9186;
        internal const int LFCR_E_INVALID_FINAL_LOCATION = 9187;
        internal const int LFCR_E_INVALID_HOLD_DURATION = 9188;
        internal const int LFCR_E_ALREADY_CUTOFF = 9189;
        internal const int LFCR_E_ALREADY_CLOSED = 9190;
        internal const int LFCR_E_CANNOT_REOPEN = 9191;
        internal const int LFCR_E_INELIGIBLE_CUTOFF = 9192;
        internal const int LFCR_E_CANNOT_UNCUTOFF = 9193;
        internal const int LFCR_E_CALCYCLE_NOT_FOUND = 9194;

        internal const int LFCR_E_CALCYLCE_DUP = 9195;
        internal const int LFCR_E_CALCYCLE_INUSE = 9196;
        internal const int LFCR_E_LOCATION_NOT_FOUND = 9197;
        internal const int LFCR_E_LOCATION_DUP = 9198;
        internal const int LFCR_E_LOCATION_INUSE = 9199;
        internal const int LFCR_E_COFF_NOT_FOUND = 9200;
        internal const int LFCR_E_COFF_DUP = 9201;
        internal const int LFCR_E_COFF_INUSE = 9202;
        internal const int LFCR_E_EVENTDEF_NOT_FOUND = 9203;
        internal const int LFCR_E_EVENTDEF_DUP = 9204;
        internal const int LFCR_E_EVENTDEF_INUSE = 9205;
        internal const int LFCR_E_DISPSCHED_NOT_FOUND = 9206;
        internal const int LFCR_E_DISPSCHED_DUP = 9207;
        internal const int LFCR_E_DISPSCHED_INUSE = 9208;
        internal const int LFCR_E_TRANSFER_NOT_FOUND = 9209;
        internal const int LFCR_E_NESTED_ALT_SCHED = 9210;
        internal const int LFCR_E_SELF_ALT_SCHED = 9211;
        internal const int LFCR_E_STILL_IN_USE = 9212;
        internal const int LFCR_E_SUPERSEDED_LINKTYPE_PROTECTED = 9213;
        internal const int LFCR_E_LFE_TABLE_NAME_TAKEN = 9214;
        internal const int LFCR_E_REQUIRE_SUPERSEDED_CHECK = 9215;
        internal const int LFCR_E_VERSION_FORK_NOT_ALLOWED = 9216;
        internal const int LFCR_E_SELF_DELETION = 9217;
        internal const int LFCR_E_USER_AREA_NOT_FOUND = 9218;
        internal const int LFCR_E_INVALID_EXTERNAL_TABLE_NAME = 9219;
        internal const int LFCR_E_INVALID_LFE_TABLE_NAME = 9220;
        internal const int LFCR_E_INVALID_EXTERNAL_DB_NAME = 9221;
        internal const int LFCR_E_INVALID_EXTERNAL_SCHEMA_NAME = 9222;
        internal const int LFCR_E_INVALID_DISPSCHED = 9223;
        internal const int LFCR_E_NO_FINAL_LOCATION = 9224;
        internal const int LFCR_E_INVALID_EXTERNAL_SERVER_NAME = 9225;
        internal const int LFCR_E_EXTERNAL_DATABASE_INFO_ASCII = 9226;
        internal const int LFCR_E_EXTERNAL_DATABASE_FAIL_LOCATE = 9227;
        internal const int LFCR_E_INVALID_COFF = 9228;
        internal const int LFCR_E_UNKNOWN_LFE_TABLE_NAME = 9229;
        internal const int LFCR_E_SELF_DISABLE = 9230;
        internal const int LFCR_E_INVALID_PASSWORD = 9231;
        internal const int LFCR_E_MOVE_PLOCKED_ENTRY = 9232;
        internal const int LFCR_E_UNSET_EVENT_FAIL = 9233;
        internal const int LFCR_E_ADJUST_FILING_DATE = 9234;
        internal const int LFCR_E_SELF_LINK = 9235;
        internal const int LFCR_E_CREATE_CATALOG_FAIL = 9236;
        internal const int LFCR_E_ENABLE_AUDIT_LOG_FAIL = 9237;
        internal const int LFCR_E_WRONG_USER_TYPE = 9238;
        internal const int LFCR_E_FTS_CONTAIN_ONLY_WILDCARD = 9239;
        internal const int LFCR_E_LOCK_NOT_FOUND = 9240;
        internal const int LFCR_E_SHORTCUT_LOCK = 9241;
        internal const int LFCR_E_CODE_ALREADY_EXISTS = 9242;
        internal const int LFCR_E_INVALID_ACCESS_RIGHT = 9243;
        internal const int LFCR_E_SELF_READONLY = 9244;
        internal const int LFCR_E_INVALID_SEARCH_ARGUMENT = 9245;
        internal const int LFCR_E_CHANGE_CAUSES_FILTERING = 9246;
        internal const int LFCR_E_DUPLICATE_PROP_VALUE = 9247;
        internal const int LFCR_E_MULTI_VALUES = 9248;
        internal const int LFCR_E_SEARCH_ARGOUT_OF_RANGE = 9249;
        internal const int LFCR_E_PROP_COND_NOT_SATISFIED_EX_RECYCLED = 9250;
        internal const int LFCR_E_PROP_IN_PROPSET_MORE_THAN_ONCE = 9251;
        internal const int LFCR_E_BITMAP_TOO_BIG = 9252;
        internal const int LFCR_E_INVALID_EXPORT_EVENT_TYPE = 9253;
        internal const int LFCR_E_LFQL_PROP_BLOB_NOT_SUPPORTED = 9254;
        internal const int LFCR_E_FE_SYNTAX_ERROR = 9255;
        internal const int LFCR_E_FE_TYPE_MISMATCH = 9256;
        internal const int LFCR_E_FE_PARSE_ERROR = 9257;
        internal const int LFCR_E_FE_FAILED_DEPENDENCY = 9258;
        internal const int LFCR_E_EXCEEDED_PAGE_LIMIT = 9259;
        internal const int LFCR_E_BAD_AUDIT_LOG = 9260;
        internal const int LFCR_E_TOKENIZER_INIT_FAIL = 9261;
        internal const int LFCR_E_VOLUME_NO_DETACH_LEGACY = 9262;
        internal const int LFCR_E_CANNOT_COPY_RECORD_SERIES = 9263;
        internal const int LFCR_E_INVALID_FIXED_VOLUME_PATH = 9264;
        internal const int LFCR_E_DECOMPRESS_BRIEFCASE_FAILED = 9265;
        internal const int LFCR_E_MOVE_AUDIT_LOG_FAIL = 9266;
        internal const int LFCR_E_SEARCH_CONTEXT_HIT_LIMIT = 9267;
        internal const int LFCR_E_SEARCH_SYNTAX_OUT_OF_RANGE = 9268;
        internal const int LFCR_E_SEARCH_TOO_COMPLEX = 9269;
        internal const int LFCR_E_ENCRYPTION_FAIL = 9270;
        internal const int LFCR_E_CSP = 9271;
        internal const int LFCR_E_HASH_ALGO = 9272;
        internal const int LFCR_E_HASH_PASSWORD = 9273;
        internal const int LFCR_E_GENERATE_KEY = 9274;
        internal const int LFCR_E_ENCRYPT_LOGICAL = 9275;
        internal const int LFCR_E_ENCRYPT_LINKED_PHYSICAL = 9276;
        internal const int LFCR_E_FILE_ENCRYPTED = 9277;
        internal const int LFCR_E_VOL_NOT_ENCRYPTED = 9278;
        internal const int LFCR_E_REPOSITORY_KEY_IO = 9279;
        internal const int LFCR_E_VOLUME_KEY_IO = 9280;
        internal const int LFCR_E_CALCYCLE_PERIOD_NOT_FOUND = 9281;
        internal const int LFCR_E_ENCRYPTION_KEY_NOT_FOUND = 9282;
        internal const int LFCR_E_ENCRYPTION_KEY_CONFIG = 9283;
        internal const int LFCR_E_PRIVATE_ANN_SKIPPED = 9284;
        internal const int LFCR_E_DECRYPTION_FAIL = 9285;
        internal const int LFCR_E_INFLATE_DATA_ERROR = 9286;
        internal const int LFCR_E_DEFLATE_DATA_ERROR = 9287;
        internal const int LFCR_E_NO_CATALOG = 9288;
        internal const int LFCR_E_ATTACH_REPO_CATALOG_FAIL = 9289;
        internal const int LFCR_E_DETACH_REPO_CATALOG_FAIL = 9290;
        internal const int LFCR_E_SEARCH_ENGINE_CONN_FAIL_FTS = 9291;
        internal const int LFCR_E_SEARCH_ENGINE_CONN_FAIL_INDEX = 9292;
        internal const int LFCR_E_SEARCH_ENGINE_CONN_FAIL_CATALOG = 9293;
        internal const int LFCR_E_NO_CATALOG_FTS = 9294;
        internal const int LFCR_E_NO_CATALOG_INDEX = 9295;
        internal const int LFCR_E_NO_CATALOG_STOPWORD = 9296;
        internal const int LFCR_E_ATTACH_REPO_NO_CATALOG_DETECT = 9297;
        internal const int LFCR_E_LOCALE_NAME_INVALID = 9298;
        internal const int LFCR_E_TIME_ZONE_NAME_INVALID = 9299;
        internal const int LFCR_E_TIME_ZONE_CONVERSION = 9300;
        internal const int LFCR_E_LOAD_DATE_PATTERN = 9301;
        internal const int LFCR_E_SET_DATE_PATTERN = 9302;
        internal const int LFCR_E_LOAD_NUMBER_PATTERN = 9303;
        internal const int LFCR_E_SET_NUMBER_PATTERN = 9304;
        internal const int LFCR_E_FORMAT_DATE = 9305;
        internal const int LFCR_E_FORMAT_NUMBER = 9306;
        internal const int LFCR_E_INVALID_SUBQUERY_SELECT_LIST = 9307;
        internal const int LFCR_E_INVALID_GROUP_BY_EXPRESSION = 9308;
        internal const int LFCR_E_INVALID_NONAGGREGATE_SELECT_COLUMN = 9309;
        internal const int LFCR_E_INVALID_NONAGGREGATE_ORDER_BY_COLUMN = 9310;
        internal const int LFCR_E_LOG_COMPRESS = 9311;
        internal const int LFCR_E_INVALID_NONAGGREGATE_HAVING_COLUMN = 9312;
        internal const int LFCR_E_INVALID_AGGREGATE_WHERE_CLAUSE = 9313;
        internal const int LFCR_E_DB_CONVERSION_FAIL = 9314;
        internal const int LFCR_E_LFQL_CONVERSION_FAIL = 9315;
        internal const int LFCR_E_ENCRYPTED_FILE_CORRUPT_HEADER = 9316;
        internal const int LFCR_E_INVALID_ENCRYPTED_FILE_VERSION = 9317;
        internal const int LFCR_E_ENCRYPTED_FILE_CORRUPT = 9318;
        internal const int LFCR_E_COMPRESSED_FILE_CORRUPT_HEADER = 9319;
        internal const int LFCR_E_INVALID_COMPRESSED_FILE_VERSION = 9320;
        internal const int LFCR_E_COMPRESSED_FILE_CORRUPT = 9321;
        internal const int LFCR_E_LFQL_UNKNOWN_CONVERSION_FORMAT = 9322;
        internal const int LFCR_E_LFQL_LF_CONVERSION_FORMAT = 9323;
        internal const int LFCR_E_LFQL_INVALID_CONVERSION_TYPE = 9324;
        internal const int LFCR_E_LFQL_INVALID_CONTAINS_EXP = 9325;
        internal const int LFCR_E_LFQL_MULTIPLE_CONTAINS_EXP = 9326;
        internal const int LFCR_E_LFQL_TO_LOCAL_UTC_TIME_LIMIT = 9327;
        internal const int LFCR_E_NUDB_NOT_OPEN = 9328;
        internal const int LFCR_E_NAMED_USER_NOT_FOUND = 9329;
        internal const int LFCR_E_NAMED_DEVICE_NOT_FOUND = 9330;
        internal const int LFCR_E_LICENSE_NOT_AVANTE = 9331;
        internal const int LFCR_E_INVALID_DEVICE_ID = 9332;
        internal const int LFCR_E_READ_ONLY_NAMED_USER_LIMIT_REACHED = 9333;
        internal const int LFCR_E_NAMED_USER_LIMIT_REACHED = 9334;
        internal const int LFCR_E_NUDB_INIT_FAIL = 9335;
        internal const int LFCR_E_LOCKOUT = 9336;
        internal const int LFCR_E_CONDITION_SYNTAX_ERROR = 9337;
        internal const int LFCR_E_VERSION_LABEL_IN_USE = 9338;
        internal const int LFCR_E_TOO_MANY_REDACTIONS = 9339;
        internal const int LFCR_E_CREATE_HELPER_PROCESS_FAILED = 9340;
        internal const int LFCR_E_SERIES_LEAF = 9341;
        internal const int LFCR_E_RECFOL_LEAF = 9342;
        internal const int LFCR_E_MOVE_VOLUME = 9343;
        internal const int LFCR_E_UNKNOWN_OBJECT_TYPE = 9344;
        internal const int LFCR_E_DUPLICATE_CODE = 9345;
        internal const int LFCR_E_CUSTOM_AUDIT_REASON_NOT_FOUND = 9346;
        internal const int LFCR_E_AUDIT_DATA_TOO_LARGE = 9347;
        internal const int LFCR_E_TYPE_FORMAT_MISMATCH = 9348;


        /// <summary>
        /// Codes 9349 and 9350 are not defined in this block.
        /// </summary>
        internal const int LFCR_E_READ_ONLY_LF_NAMED_USER_LIMIT_REACHED = 9351;
        internal const int LFCR_E_LF_NAMED_USER_LIMIT_REACHED = 9352;
        internal const int LFCR_E_INVALID_THUMB_FORMAT = 9353;
        /// <summary>
        /// The value still falls inside the "ERR" lookup range like its neighbours, so a resource
        /// named ERR9354 would be returned for it.
        /// </summary>
        internal const int LFCR_E_MAX_ERRORS = 9354; // Used as a placeholder
        internal const int LFCR_E_LDAP_BINDING_FAILED = 9355;
        internal const int LFCR_E_LDAP_SERVER_PROFILE_NOT_FOUND = 9356;
        internal const int LFCR_E_LDAP_QUERY_FAILED = 9357;
        internal const int LFCR_E_ANNOT_MOVE = 9358;
        internal const int LFCR_E_ALT_EDOC_NOT_FOUND = 9359;
        internal const int LFCR_E_ALT_EDOC_CREATE_FAIL = 9360;
        internal const int LFCR_E_INVALID_ALT_EDOC_NAME = 9361;
        internal const int LFCR_E_EXPORT_COMPRESS_ENCRYPT = 9362;
        internal const int LFCR_E_VOLUME_ENCRYPTED = 9363;
        internal const int LFCR_E_FTS_REQUEST_TIMEOUT = 9364;
        internal const int LFCR_E_ENTRY_RECYCLED = 9365;
        internal const int LFCR_E_UNCUTOFF_BY_LINK_ONLY = 9366;
        internal const int LFCR_E_FORM_LOGIC_RULE_NOT_FOUND = 9367;
        internal const int LFCR_E_FORM_LOGIC_RULE_ILLFORMED = 9368;
        internal const int LFCR_E_FORM_LOGIC_EXTERN_PROP_REF = 9369;
        internal const int LFCR_E_FORM_LOGIC_SIMPLE_BIND_REF_BINDS = 9370;
        internal const int LFCR_E_FORM_LOGIC_RULE_CYCLE = 9371;
        internal const int LFCR_E_LFQL_STREAM_INCOMPATIBLE_STREAM = 9372;
        internal const int LFCR_E_LFQL_STREAM_NO_DATA = 9373;
        internal const int LFCR_E_LFQL_STREAM_INVALID_QUERY = 9374;
        internal const int LFCR_E_REVIEW_CYCLE_NOT_FOUND = 9375;
        internal const int LFCR_E_REPOSITORY_UNMOUNT_BUSY = 9376;
        internal const int LFCR_E_VOLUMEID_FILE_EXISTS = 9377;
        internal const int LFCR_E_CALC_ELIG_DISP_DATE = 9378;
        internal const int LFCR_E_CALC_ELIG_DISP_DATE_INAVLID_COFF = 9379;
        internal const int LFCR_E_CALC_ELIG_COFF_DATE = 9380;
        internal const int LFCR_E_CALC_ELIG_COFF_DATE_INAVLID_COFF = 9381;
        internal const int LFCR_E_ADJUST_COFF = 9382;
        internal const int LFCR_E_NOT_RECFOL = 9383;
        internal const int LFCR_E_REQUIRES_SUBFOL_RECURSION = 9384;
        internal const int LFCR_E_EMAIL_SERVER_PROFILE_NOT_FOUND = 9385;
        internal const int LFCR_E_NARA = 9386;
        internal const int LFCR_E_EMAIL_SENDER_INIT = 9387;
        internal const int LFCR_E_EMAIL_SENDER_WRITE = 9388;
        internal const int LFCR_E_EMAIL_SENDER_READ = 9389;
        internal const int LFCR_E_EMAIL_SEND = 9390;
        internal const int LFCR_E_PASSWORD_INVALID_CHAR = 9391;
        internal const int LFCR_E_AUDIT_LOG_NOT_FOUND = 9392;
        internal const int LFCR_E_AUDIT_LOG_CORRUPT = 9393;
        internal const int LFCR_E_FORM_LOGIC_RULE_IN_USE = 9394;
        internal const int LFCR_E_FORM_LOGIC_RULE_ILLFORMED_NO_TABLE = 9395;
        internal const int LFCR_E_FORM_LOGIC_RULE_ILLFORMED_NO_COLUMN = 9396;
        internal const int LFCR_E_FORM_LOGIC_RULE_ILLFORMED_MULTIQUERY_VALIDATE = 9397;
        internal const int LFCR_E_FORM_LOGIC_RULE_ILLFORMED_MISSING_CONDITION = 9398;
        internal const int LFCR_E_FORM_LOGIC_RULE_ILLFORMED_BAD_CONDITION = 9399;
        internal const int LFCR_E_FORM_LOGIC_RULE_ILLFORMED_MISSING_QUERY = 9400;
        internal const int LFCR_E_FORM_LOGIC_RULE_ILLFORMED_BAD_QUERY = 9401;
        internal const int LFCR_E_FORM_LOGIC_RULE_ILLFORMED_DEFAULT_QUERY = 9402;
        internal const int LFCR_E_FTS_ONLY_FUNCTION = 9403;
        internal const int LFCR_E_UNRESOLVED_BIND_VAR = 9404;
        internal const int LFCR_E_INVALID_SEARCH_COLLATION_RULE = 9405;
        internal const int LFCR_E_SEARCH_COLLATION_RULE_ORA_NOT_SUPPORT = 9406;
        internal const int LFCR_E_BRIEFCASE_ENCRYPTED = 9407;
        internal const int LFCR_E_FTS_QUERY_EMPTY = 9408;
        internal const int LFCR_E_EXTERNAL_TABLE_INIT_FAIL = 9409;
        internal const int LFCR_E_INVALID_LFQL_COLLATION_RULE = 9410;
        internal const int LFCR_E_LFQL_COLLATION_RULE_ORA_NOT_SUPPORT = 9411;
        internal const int LFCR_E_CRYPTO_FAILED = 9412;
        internal const int LFCR_E_LFQL_LIMIT_OFFSET_NOT_SUPPORT = 9413;
        internal const int LFCR_E_LFQL_UNKNOWN_LFLIST_TABLE = 9414;
        internal const int LFCR_E_LFQL_LFLIST_INVALID_ACCESS = 9415;
        internal const int LFCR_E_SIGNATURE_NOT_FOUND = 9416;
        internal const int LFCR_E_INVALID_EXTERNAL_TABLE_COLUMN_TYPE = 9417;
        internal const int LFCR_E_CERTIFICATE_NOT_FOUND = 9418;
        internal const int LFCR_E_INVALID_CERTIFICATE_THUMBPRINT = 9419;
        internal const int LFCR_E_LFQL_TOO_COMPLEX = 9420;
        internal const int LFCR_E_INVALID_CATALOG_STATUS = 9421;
        internal const int LFCR_E_LFQL_UNKNOWN_COLUMN_TYPE = 9422;
        internal const int LFCR_E_CLASSLEVEL_NOT_FOUND = 9423;
        internal const int LFCR_E_CLASSLEVEL_FILING_VIOLATION = 9424;
        internal const int LFCR_E_ALERT_TEMPLATE_NOT_FOUND = 9425;
        internal const int LFCR_E_COMMENT_TEMPLATE_NOT_FOUND = 9426;
        internal const int LFCR_E_DISCUSSION_NOT_FOUND = 9427;
        internal const int LFCR_E_TOPIC_NOT_FOUND = 9428;
        internal const int LFCR_E_COMMENT_NOT_FOUND = 9429;
        internal const int LFCR_E_DISCUSSION_WATCH_NOT_FOUND = 9430;
        internal const int LFCR_E_TOPIC_WATCH_NOT_FOUND = 9431;
        internal const int LFCR_E_DEPENDENT_COUNTER_SIGNATURES = 9432;
        internal const int LFCR_E_UNKNOWN_XML_PROP = 9433;
        internal const int LFCR_E_XMLSEC_FAILED = 9434;
        internal const int LFCR_E_INVALID_CERTIFICATE = 9435;

        internal const int LFCR_E_INVALID_SIGNING_KEY = 9436;
        internal const int LFCR_E_LFQL_INVALID_ORDER_BY_ITEM_DISTINCT = 9437;
        internal const int LFCR_E_CERTIFICATE_NOT_TRUSTED = 9438;
        internal const int LFCR_E_LFQL_ORDER_BY_INVALID_SORTING_TYPE = 9439;
        internal const int LFCR_E_ASN1_ENCODE_FAILED = 9440;
        internal const int LFCR_E_ASN1_DECODE_FAILED = 9441;
        internal const int LFCR_E_TIMESTAMP_REQUEST_FAILED = 9442;
        internal const int LFCR_E_BAD_TIMESTAMP_RESPONSE = 9443;

        internal const int LFCR_E_TIMESTAMP_REQUEST_REJECTED = 9444;
        internal const int LFCR_E_SEARCH_PLAN_NOT_FOUND = 9445;
        internal const int LFCR_E_SEARCH_PLAN_INVALID_SYNTAX = 9446;
        internal const int LFCR_E_SEARCH_PLAN_NO_HINT = 9447;
        internal const int LFCR_E_SQL_DATA_TYPE_NOT_SUPPORT = 9448;
        internal const int LFCR_E_UNSUPPORT_EXT_TBL_COLUMN_DATA_TYPE = 9449;
        internal const int LFCR_E_INVALID_WITHIN_OPERAND = 9450;
        internal const int LFCR_E_CATALOG_START_FAIL = 9451;
        internal const int LFCR_E_ATTACH_REPO_CATALOG_UPDATE_REQUIRED = 9452;
        internal const int LFCR_E_AUDITOR_LOCKED_DOWN = 9453;
        // Note: there are some unmapped error messages here. When adding to the next block of constants, consider DO NOT change the specific error code that have already used.

        // These are all of the other error constants
        internal const int LFCR_E_PROP_COND_NOT_SATISFIED_EX_PLURAL = 9900;
        internal const int LFCR_E_PROP_COND_NOT_SATISFIED_EX_SINGULAR = 9901;
        internal const int LFCR_E_PROP_COND_NOT_SATISFIED_VERBOSE = 9903;
        internal const int LFCR_E_LFQL_UNRECOGNIZED_TBL = 9904;
        internal const int LFCR_E_LFQL_UNRECOGNIZED_COL = 9905;
        internal const int LFCR_E_LFQL_UNRECOGNIZED_EXT_TBL = 9906;
        internal const int LFCR_E_LFQL_AGGREGATE_PRIV = 9907;
        internal const int LFCR_E_VOL_READONLY_EX = 9908;
        internal const int LFCR_E_EMAIL_SEND_EX = 9909;
        internal const int LFCR_E_EMAIL_SEND_CERT = 9910;
        internal const int LFCR_E_FAILED_FORM_LOGIC_VALIDATION = 9911;
        internal const int LFCR_E_LFQL_NO_COLUMN_NAME = 9912;
        internal const int LFCR_E_EMAIL_CONNECT_EX = 9913;

        /// <summary>
        /// Codes in this block are at or above 9000, so their messages are looked up under "ERR"
        /// names, the same as the 9xxx codes.
        /// </summary>
        internal const int LFCR_I_REP_OUT_OF_POINTERS = 10000;

        internal const int LFCR_I_REP_NAME_TOO_LONG = 10001;
        internal const int LFCR_I_REP_AUTO_MOUNT_DISABLED = 10002;
        internal const int LFCR_I_REP_INVALID_DBMS = 10003;
        internal const int LFCR_I_REP_DBMS_READ_ERROR = 10004;

        internal const int LFCR_I_REP_CON_STRING_INVALID = 10005;
        internal const int LFCR_I_REP_CON_STRING_READ_ERROR = 10006;

        internal const int LFCR_I_REP_PATH_ERROR = 10007;
        internal const int LFCR_I_REP_GUID_ERROR = 10008;
        internal const int LFCR_I_REP_KEY_CREATE_ERROR = 10009;
        internal const int LFCR_I_REP_REG_EXISTS = 10010;
        internal const int LFCR_I_REP_REG_WRITE_ERROR = 10011;
        internal const int LFCR_I_DBMS_UNKNOWN = 10012;
        internal const int LFCR_I_REP_PATH_CREATE_ERROR = 10013;
        internal const int LFCR_I_SEARCH_INDEXES_CREATE_ERROR = 10014;
        internal const int LFCR_I_DBMS_UNLICENSED = 10015;

        internal const int LFCR_I_REP_REG_READ_ERROR = 10016;
        internal const int LFCR_I_EDOC_CONTEXT_HIT = 10017;
        internal const int LFCR_I_PROPERTY_CONTEXT_HIT_1 = 10018;
        internal const int LFCR_I_PROPERTY_CONTEXT_HIT_2 = 10019;
        internal const int LFCR_I_CONTEXT_HIT_ERROR = 10020;
        internal const int LFCR_E_VERSION_LAST_CANNOT_DELETE = 10021;
        #endregion Constants (LFCR Section)

        // ReSharper restore InconsistentNaming
        #region ***    GetFormattedError    ***
        /// <summary>
        /// This assumes that all of the variables are located within bracket for when displaying multiple parameters.
        /// </summary>
        internal static string GetFormattedError(string original, params string[] resources)
        {
            // If the template contains no bracketed placeholder, this same string is returned
            // unchanged.
            string retv = original; // the retuning value
            // Only digits 1 to 9 are accepted between the brackets, so "[0]" and "[10]" are never
            // matched and stay as written. "[11]" is matched and means the eleventh argument. No
            // other text may appear between the brackets.
            Regex regEx = new Regex(@"\[[1-9]+\]", RegexOptions.CultureInvariant);
            // Matches are taken from the unchanged template, not from retv. The set of
            // placeholders is therefore fixed before any substitution.
            MatchCollection matches = regEx.Matches(original, 0);

            foreach (Match match in matches)
            {
                string tempMtch = match.ToString();
                // This strips the surrounding brackets before parsing: "[3]" becomes 3. A run of
                // digits too long for an int makes int.Parse throw an OverflowException.
                int index = int.Parse(tempMtch.Substring(1, tempMtch.Length - 2), CultureInfo.InvariantCulture);
                // Placeholders are numbered from 1, so index 1 maps to resources[0]. A placeholder
                // beyond the supplied arguments is left in the text unchanged. With no arguments,
                // the template is returned as is. A null resources array throws here as soon as
                // the template contains a placeholder.
                if (index <= resources.Length && index > 0)
                { retv = retv.Replace(tempMtch, resources[index - 1]); }
            }
            // If no placeholder matches, this is the original template reference.
            return retv;
        }
        #endregion GetFormattedError

        #region ***    GetFormatedString    ***
        /// <summary>
        /// Currently this is used only by the Client SDK to provide
        /// Formatted generic error messages beyond the original 4
        /// string templates do not include parenthesis
        /// </summary>
        internal static string GetFormatedString(string original, params string[] resources)
        {
            // If the template contains no percent placeholder, this same string is returned
            // unchanged.
            string retv = original;     // the returning value
            // This is the percent form of the placeholders used by templates such as
            // ERR_USER_ACCOUNTLIMIT ("%1 - %2"). The digits run greedily, so "%12" is read as
            // argument 12. A zero cannot start the number, so "%0" is left alone.
            Regex regEx = new Regex(@"%[1-9]+", RegexOptions.CultureInvariant);
            MatchCollection matches = regEx.Matches(original, 0);

            foreach (Match match in matches)
            {
                string tempMtch = match.ToString();
                // Only the leading '%' is dropped before parsing: "%2" becomes 2. A very long
                // digit run overflows int and makes int.Parse throw.
                int index = int.Parse(tempMtch.Substring(1), CultureInfo.InvariantCulture);
                // This has the same 1-based range rule as GetFormattedError. Out-of-range
                // placeholders stay in the text, and a null resources array throws once any
                // placeholder is found.
                if (index <= resources.Length && index > 0)
                { retv = retv.Replace(tempMtch, resources[index - 1]); }
            }
            return retv;
        }
        #endregion GetFormatedString

        #region ***    LookupObnevioErrorMessage    ***
        /// <summary>
        /// Generates an error message based upon a given error code.  This tries to fetch the
        /// specific error message from the available Client SDK and LFCR error code messages
        /// in the resources, falling back to a general error message.
        /// </summary>
        /// <param name="errorCode">Obnevio Client SDK Error Code</param>
        /// <returns>Error message describing error code</returns>
        public static string LookupObnevioErrorMessage(int errorCode)
        {
            // Codes from LFCR_E_INVALID_OPERATION (9000) upward, including the 99xx and 10000+
            // blocks, are looked up as "ERR" plus the code. Anything lower is looked up as "MSG"
            // plus the code. For example, 9001 gives "ERR9001" and 6001 gives "MSG6001". Invariant
            // culture keeps the digits plain ASCII, so a negative code becomes "MSG-5" and then
            // falls back like any unknown code.
            string resourceName = errorCode >= LFCR_E_INVALID_OPERATION ? "ERR" + errorCode.ToString(CultureInfo.InvariantCulture) : "MSG" + errorCode.ToString(CultureInfo.InvariantCulture);
            // ResourceManager.GetString resolves against the current UI culture and returns null
            // when no resource has this name.
            string resourceValue = Resources.ResourceManager.GetString(resourceName);
            if (resourceValue != null)
            {
                return resourceValue;
            }
            // get value for EIC_GENERAL
            return Resources.EIC_GENERAL;
        }
        #endregion

        #region ***    EntryRightsToString    ***
        /// <summary>
        /// This creates a string that corresponds to the abbreviations for entry security
        /// notice that the string is a fixed length string, to allow unique spaces for each actual
        /// right (see, <see cref="EntrySecurity.EntryRightsToString"/>).
        /// </summary>
        public static string EntryRightsToString(EntryRights rights)
        {
            // The fixed-width layout and abbreviations come entirely from EntrySecurity; this
            // method only forwards to it.
            return EntrySecurity.EntryRightsToString(rights);
        }
        #endregion EntryRightsToString

        #region ***    FeatureRightsToString    ***

        /// <summary>
        /// The position of each right here must match the position of its abbreviation in the
        /// template string in FeatureRightsToString: Scn, Exp, Prn, Sch, Del, Imp, Mov, Prc, Edt,
        /// Mig, Inf. Reordering or inserting an entry without editing the template mislabels every
        /// later slot. Eleven entries produce 11 three-character slots, which is 33 characters.
        /// </summary>
        private static readonly FeatureRights[] FeatureRightsOrder = new[]
                            {
                                           FeatureRights.Scan, FeatureRights.Export, FeatureRights.Print, FeatureRights.Search,
                                           FeatureRights.Delete, FeatureRights.Import, FeatureRights.Move, FeatureRights.Process,
                                           FeatureRights.Edit, FeatureRights.Migrate, FeatureRights.GetInformation
                            };
        /// <summary>
        /// This converts a FeatureRights enum value into a 33 character length string. Since there
        /// are 11 possible values of this enum, each position holds either the three letter name of
        /// the security type, or '---' where the security type is not granted (for example,
        /// "ScnExpPrnSchDel---Mov---Edt---Inf")
        /// Generally speaking, the FeatureRights are the union of all {Entry, Volume}Rights that the
        /// user has to the ObjectType.Root(1).
        /// </summary>
        public static string FeatureRightsToString(FeatureRights featureRights)
        {
            // The template's length, 44 including the '|' separators, is only the initial
            // capacity. The result itself is 33 characters because the separators are never
            // appended.
            var retv = new StringBuilder("Scn|Exp|Prn|Sch|Del|Imp|Mov|Prc|Edt|Mig|Inf|".Length);

            for (int ndx = 0; ndx < FeatureRightsOrder.Length; ndx++)
            {
                // A slot counts as granted only when every bit of that enum value is set in
                // featureRights. Extra bits that match no entry in the order table are ignored.
                if ((featureRights & FeatureRightsOrder[ndx]) == FeatureRightsOrder[ndx])
                {
                    // Each template entry takes 4 characters (3 letters plus '|'), so slot ndx
                    // starts at 4 * ndx. For example, ndx 2 starts at 8 and gives "Prn", and ndx
                    // 10 starts at 40 and gives "Inf".
                    retv.Append("Scn|Exp|Prn|Sch|Del|Imp|Mov|Prc|Edt|Mig|Inf|".Substring((4 * ndx), 3));
                }
                else
                { retv.Append("---"); }
            }

            // The length is always 33, whatever value is passed in.
            return retv.ToString();
        }
        #endregion FeatureRightsToString

        #region ***    VolumeRightsToString    ***
        /// <summary>
        /// Similar to <see cref="EntryRightsToString"/>, this converts a VolumeRights enum value into a fixed
        /// length string, with the name of each granted right and ---(spaces) to represent where a
        /// right is not granted (see, <see cref="VolumeSecurity.VolumeRightsToString"/>).
        /// </summary>
        public static string VolumeRightsToString(VolumeRights rights)
        {
            // The layout and width of the result are defined by VolumeSecurity; this method only
            // forwards to it.
            return VolumeSecurity.VolumeRightsToString(rights);
        }
        #endregion

        #region ***    FieldRightsToString    ***

        /// <summary>
        /// This creates a string that corresponds to the abbreviations for field security notice
        /// that the string is a fixed length string, to allow unique spaces for each actual right
        /// (see, <see cref="FieldSecurity.FieldRightsToString"/>).
        /// </summary>
        public static string FieldRightsToString(FieldRights rights)
        {
            // The layout and width of the result are defined by FieldSecurity; this method only
            // forwards to it.
            return FieldSecurity.FieldRightsToString(rights);
        }
        #endregion

        #region ***    TemplateRightsToString    ***
        /// <summary>
        /// This creates a string that corresponds to the abbreviations for template security notice
        /// that the string is a fixed length string, to allow unique spaces for each actual right
        /// (see, <see cref="TemplateSecurity.TemplateRightsToString"/>).
        /// </summary>
        public static string TemplateRightsToString(TemplateRights rights)
        {
            // The layout and width of the result are defined by TemplateSecurity; this method only
            // forwards to it.
            return TemplateSecurity.TemplateRightsToString(rights);
        }
        #endregion
    }
}
