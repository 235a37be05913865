namespace ZWave.Properties
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ZWave.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string CheckRetransmission
        {
            get
            {
                return ResourceManager.GetString("CheckRetransmission", resourceCulture);
            }
        }

        internal static string CheckRetransmissionException
        {
            get
            {
                return ResourceManager.GetString("CheckRetransmissionException", resourceCulture);
            }
        }

        internal static string EnumParameters
        {
            get
            {
                return ResourceManager.GetString("EnumParameters", resourceCulture);
            }
        }

        internal static string Received
        {
            get
            {
                return ResourceManager.GetString("Received", resourceCulture);
            }
        }

        internal static string ReceivedAcknowledge
        {
            get
            {
                return ResourceManager.GetString("ReceivedAcknowledge", resourceCulture);
            }
        }

        internal static string ReceivedCancel
        {
            get
            {
                return ResourceManager.GetString("ReceivedCancel", resourceCulture);
            }
        }

        internal static string ReceivedNoAcknowledge
        {
            get
            {
                return ResourceManager.GetString("ReceivedNoAcknowledge", resourceCulture);
            }
        }

        internal static string ReceiveThreadException
        {
            get
            {
                return ResourceManager.GetString("ReceiveThreadException", resourceCulture);
            }
        }

        internal static string ReceiveThreadId
        {
            get
            {
                return ResourceManager.GetString("ReceiveThreadId", resourceCulture);
            }
        }

        internal static string Retransmission
        {
            get
            {
                return ResourceManager.GetString("Retransmission", resourceCulture);
            }
        }

        internal static string TransmitAckowledge
        {
            get
            {
                return ResourceManager.GetString("TransmitAckowledge", resourceCulture);
            }
        }

        internal static string TransmitNoAcknowledge
        {
            get
            {
                return ResourceManager.GetString("TransmitNoAcknowledge", resourceCulture);
            }
        }

        internal static string Transmitted
        {
            get
            {
                return ResourceManager.GetString("Transmitted", resourceCulture);
            }
        }

        internal static string VerifyHomeId
        {
            get
            {
                return ResourceManager.GetString("VerifyHomeId", resourceCulture);
            }
        }
    }
}
