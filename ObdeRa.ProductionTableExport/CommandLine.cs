namespace ObdeRa.ProductionTableExport
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    using GARMETEC.Service.Api.Data.ProductionTables;

    /// <summary>
    /// Encapsulates all of the command line settings
    /// </summary>
    internal class CommandLine
    {
        /// <summary>
        /// Defaults apply when the matching directive is absent; USER, PASS or HOST given without
        /// '=' overwrite them with null.
        /// </summary>
        private string _hostName = "localhost";

        private int _port = 41921;

        private string _userName = "Administrator";

        private string _password = string.Empty;

        private string _operation;

        private string _filePath;

        /// <summary>
        /// Left at the enum's zero value when no /mode directive is given.
        /// </summary>
        private CommitMode _commitMode;

        /// <summary>
        /// Starts true and is only ever cleared, so one bad argument makes the whole command line
        /// invalid.
        /// </summary>
        private bool _isValid = true;

        /// <summary>
        /// Initializes a new instance of the CommandLine class
        /// </summary>
        /// <param name="args">The command line arguments</param>
        public CommandLine(string[] args)
        {
            var files = new List<string>();

            foreach (var arg in args)
            {
                if (arg.StartsWith("/") || arg.StartsWith("-"))
                {
                    // Only the first character is stripped; "/pass=a=b" splits into three parts
                    // and is rejected, so values cannot contain '='.
                    var parts = arg.Substring(1).Split('=');
                    if (parts.Length == 1)
                    {
                        this.ProcessDirective(parts[0], null);
                    }
                    else if (parts.Length == 2)
                    {
                        this.ProcessDirective(parts[0], parts[1]);
                    }
                    else
                    {
                        this._isValid = false;
                    }
                }
                else
                {
                    files.Add(arg);
                }
            }

            // With three or more positional arguments the first two are still stored, but IsValid
            // is cleared below.
            if (files.Count >= 2)
            {
                this._operation = files[0];
                this._filePath = files[1];
            }

            this._isValid &= files.Count == 2;
        }

        /// <summary>
        /// Gets the name of the host
        /// </summary>
        public string HostName
        {
            get
            {
                return this._hostName;
            }
        }

        /// <summary>
        /// Gets the port
        /// </summary>
        public int Port
        {
            get
            {
                return this._port;
            }
        }

        /// <summary>
        /// Gets the username
        /// </summary>
        public string UserName
        {
            get
            {
                return this._userName;
            }
        }

        /// <summary>
        /// Gets the password
        /// </summary>
        public string Password
        {
            get
            {
                return this._password;
            }
        }

        /// <summary>
        /// Gets the operation mode
        /// </summary>
        public string Operation
        {
            get
            {
                return this._operation;
            }
        }

        /// <summary>
        /// Gets the file path
        /// </summary>
        public string FilePath
        {
            get
            {
                return this._filePath;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the settings are valid
        /// </summary>
        public bool IsValid
        {
            get
            {
                return this._isValid;
            }
        }

        /// <summary>
        /// Gets the commit mode
        /// </summary>
        public CommitMode CommitMode
        {
            get
            {
                return this._commitMode;
            }
        }

        /// <summary>
        /// Handles processing an individual command line argument
        /// </summary>
        /// <param name="directive">The name of the directive</param>
        /// <param name="args">The value of the directive</param>
        private void ProcessDirective(string directive, string args)
        {
            // Directive names are matched case-insensitively; values are kept exactly as given.
            switch (directive.ToUpper(CultureInfo.InvariantCulture))
            {
                case "USER":
                    this._userName = args;
                    break;
                case "PASS":
                    this._password = args;
                    break;
                case "HOST":
                    this._hostName = args;
                    break;
                case "PORT":
                    // On failure TryParse leaves _port at 0, so the range check below also fails.
                    if (!int.TryParse(args, NumberStyles.Integer, CultureInfo.CurrentCulture, out this._port))
                    {
                        this._isValid = false;
                    }

                    // Accepts 1 to 65535.
                    this._isValid &= this._port > 0 && this._port <= 65535;
                    break;
                case "MODE":
                    try
                    {
                        // Enum.Parse matches names case-sensitively and also accepts numeric text;
                        // a null value throws and is caught as invalid.
                        this._commitMode = (CommitMode)Enum.Parse(typeof(CommitMode), args);
                    }
                    catch
                    {
                        this._isValid = false;
                    }

                    break;
                default:
                    this._isValid = false;
                    break;
            }
        }
    }
}
