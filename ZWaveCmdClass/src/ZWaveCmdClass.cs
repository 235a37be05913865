/*
 * Keeps a catalogue of command classes, their commands, parameters and per-parameter attributes in
 * nested Hashtables keyed by Byte values, fills it from an XML description, can write it back out,
 * and turns a command's raw payload into readable text lines. ReadXml walks the XML tree top-down
 * and adds each level through the Add methods, which look up the parent entry by key, so a class
 * must exist before its commands, a command before its parameters or variant groups, and a
 * parameter before its attributes. CmdClassInit picks which file to read and records the choice in
 * cmdClassesType, which later changes the fallback texts of GetCmd. getParams reads the same
 * tables, walks the parameters in key order with a running payload offset and returns one list of
 * lines per decoded parameter; variant groups repeat a set of parameters, and recursive commands
 * decode a nested command by calling getParams again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Globalization;

namespace ZWaveCmdClass
{
  /**
  * <summary> 
  * ZW_cmd_classes.cs creates a couple of building blocks
  * used to build actual xml-scheme looking like the pseudo-code illustrated below.
  *
  * root: Zw_classes
  * sub:  ZW_class   -> contains zero ore more -> ZW_cmds
  * sub:  ZW_cmd     -> contains zero ore more -> ZW_cmd_params 
  * sub:  ZW_cmd_params 
  * </summary>
  */
  public class ZW_cmd_classes
  {
    /// <summary>
    /// Not used by this class.
    /// </summary>
    private const Byte ZWAVE_APPLICATION_VAL_OFFSET = 2;
    
    /// <summary>
    /// The numeric value of each type is what WriteXml stores as "typehashcode" (the hash code of
    /// an int-backed enum is its value) and what ReadXml and SearchAttrib read back with
    /// Convert.ToByte, so every value here must stay within 0 to 255. The "type" attribute holding
    /// the name is written but never read back.
    /// </summary>
    public enum ParamType
    {
      BYTE = 0x01, WORD = 0x02, DWORD = 0x03, BIT_24 = 0x4,
      ARRAY = 0x5, BITMASK = 0x6, STRUCT_BYTE = 0x7, ENUM = 0x8, ENUM_ARRAY = 0x9, MULTI_ARRAY = 0x0A,
      CONST = 0x0B, VARIANT = 0x0C, VARIANT_GROUP = 0x0D
    }

    public enum ZWaveStat
    {
      ZWAVE_TRANSFER_FAIL,
      ZWAVE_TRANSFER_OK,
      ZWAVE_TRANSFER_UPDATE_DONE,
      ZWAVE_TRANSFER_UPDATE_ABORT,
      ZWAVE_TRANSFER_UPDATE_WAIT,
      ZWAVE_TRANSFER_UPDATE_DISABLED,
      ZWAVE_TRANSFER_UPDATE_OVERFLOW
    }

    internal enum sucStat
    {
      ZW_SUC_UPDATE_DONE,
      ZW_SUC_UPDATE_ABORT,
      ZW_SUC_UPDATE_WAIT,
      ZW_SUC_UPDATE_DISABLED,
      ZW_SUC_UPDATE_OVERFLOW
    }

    /// <summary>
    /// All tables below are Hashtables whose keys are boxed Byte values, and a boxed int never
    /// equals a boxed Byte, so every lookup must pass a Byte, which is why getParams casts its int
    /// counters with (Byte). The nested entries are structs: reading one out of a Hashtable gives a
    /// copy, so changes only last when they go through the Hashtable references that the copy
    /// shares (cmd, cmdParams, variantGroups, grpParams, paramAttribs); setting a plain field on
    /// such a copy is lost.
    /// </summary>
    [Serializable]
    public class ZWaveCmdClass
    {
      /**
      * provides location (full directory reference with filename ending on .xml)
      * of the file containing the 'system class command' (for the PC Control Program).
      *
      * A system command refers to stand-alone command such as ZW_SendNodeInformation,
      * which is (normally not) defined in a command class.
      *
      * The XMLsysCmdFile parameter namespace end with the suffixage "system" for distinguishing the file
      * from the file defined for commands normally belonging a specific command class.
      */
      public String XMLsysCmdFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ZWave_system_cmd_classes.xml");
      /**
      * provides location (full directory reference and filename) of the file to be used for
      * creating general commands belonging a specific command class.
      */
      public String XMLcmdClassFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ZWave_custom_cmd_classes.xml");


      /**
      * store which defines the mountpoint the xml-scheme building blocks.
      */
      public ZWCLASSES classes;

      /// <summary>
      /// Set by CmdClassInit and read by GetCmd, where it decides how class keys below 32 are
      /// reported; it stays ZW_CLASS_NONE until CmdClassInit runs.
      /// </summary>
      private ZWaveCmdClsType cmdClassesType = ZWaveCmdClsType.ZW_CLASS_NONE;

      /**
      * This build block holds information about:
      * 
      * cmdClassName  the name of the command class 
      * cmdClassHelp  the text contents to be shown pr. default
      * cmd           array of commands which are part of the command class
      */
      [Serializable]
      public struct ZWaveClass
      {
        /// <summary>
        /// Names the class as given in the XML or by the caller; the readable text shown to users
        /// is kept in cmdClassHelp instead.
        /// </summary>
        public String cmdClassName;
        /// <summary>
        /// Returned by GetClass and used as the class part of GetCmd's texts; the two-argument
        /// AddClass fills it with a title-cased form of the name.
        /// </summary>
        public String cmdClassHelp;
        /// <summary>
        /// Maps each command's Byte key (its command value) to a ZWaveCmd; a class always gets a
        /// fresh empty table when it is added.
        /// </summary>
        public Hashtable cmd;
      }
      /**
      * This build block holds information about:
      * 
      * cmdName        the name of the command 
      * CmdHelp        the text contents to be shown pr. default
      * cmdParams      array of parameters which are part of the command
      * cmdRecursive   whether the command encapsulates other commands
      */

      [Serializable]
      public struct ZWaveCmd
      {
        /// <summary>
        /// Reported as the command's name in recursive decoding; GetCmd shows CmdHelp instead.
        /// </summary>
        public String cmdName;
        public String CmdHelp;
        /// <summary>
        /// Maps a Byte parameter key to a CmdParam; for a plain command getParams fetches keys 0,
        /// 1, 2 … by pass number, so the keys must run from 0 without gaps.
        /// </summary>
        public Hashtable cmdParams;
        /// <summary>
        /// Maps a Byte group index (0, 1, …) to a Variant_Group; getParams starts with index 0 and
        /// moves to index + 1 only when a later parameter key is found there.
        /// </summary>
        public Hashtable variantGroups;


        /// <summary>
        /// When true, getParams makes one pass per payload byte instead of one per parameter, and
        /// BYTE parameters are read by their paramRecurType rather than as values.
        /// </summary>
        public Boolean cmdRecursive;
      }

      /**
      * This build block holds the elementary command class command name information.
      */
      public struct cmdDes
      {
        /// <summary>
        /// Name and Value stand in for a command's name and Byte key in the overloads of AddCmd,
        /// AddAttrib and AddEncapAttrib that take a cmdDes.
        /// </summary>
        public String Name;
        public Byte Value;
      }


      /**
      * This build block holds information about:
      * 
      * paramName    name of the parameter (= the setting to be control)
      * paramType    type of the parameter (= dynamics of the setting to be controlled)
      * paramAttribs attributes describing the parameter
      */
      [Serializable]
      public struct CmdParam
      {
        /// <summary>
        /// Shown as the first part of each decoded line, for example "Level : 0x05".
        /// </summary>
        public String paramName;
        public ZW_cmd_classes.ParamType paramType;
        /// <summary>
        /// Maps a Byte attribute index to an object whose type depends on paramType, as
        /// SearchAttrib builds it: for example a ValueAttrib at index 0 for BYTE, WORD and DWORD,
        /// names keyed by value for ENUM, or lists of BitFlag for MULTI_ARRAY.
        /// </summary>
        public Hashtable paramAttribs;
        /// <summary>
        /// One of "length", "cmdclass", "cmd" or "amount" for BYTE parameters of recursive
        /// commands, or an empty string when the XML gives no encaptype; other values leave the
        /// decoded line empty.
        /// </summary>
        public String paramRecurType;
      };

      /// <summary>
      /// A run of parameters that may repeat: paramKey is the pass number in the command at which
      /// the run starts, and grpParams holds its parameters keyed by their offset from that start.
      /// The repeat count is taken from the payload as (payload[paramOffs] &amp; sizeMask) &gt;&gt;
      /// sizeOffs; for example paramOffs 1, sizeMask 0x07, sizeOffs 0 and payload[1] = 0x02 give 2
      /// repetitions.
      /// </summary>
      [Serializable]
      public struct Variant_Group
      {
        public String variantGroupName;
        public Hashtable grpParams;
        public Byte paramKey;
        public Byte paramOffs;
        public Byte sizeMask;
        public Byte sizeOffs;
      };

      /// <summary>
      /// Pairs an attribute index with its value object.
      /// </summary>
      [Serializable]
      public struct ParamAttrib
      {
        public Int32 index;
        public Object paramAttrib;
      };

      /// <summary>
      /// Root of the catalogue: ZwClasses maps a Byte class key to a ZWaveClass and is created by
      /// the constructor, so AddClass can be called at once.
      /// </summary>
      [Serializable]
      public struct ZWCLASSES
      {
        public Hashtable ZwClasses;
      }

      /// <summary>
      /// Tells BITMASK and MULTI_ARRAY decoding where their size or selector comes from. With
      /// paramDesc 0xFF the byte at payload[paramStart] is used as it is (and for BITMASK a
      /// paramStart of 0xFF means the rest of the payload); otherwise paramDesc is the attribute
      /// index of a BitField kept by parameter 'param' of the same command, applied to
      /// payload[paramStart].
      /// </summary>
      [Serializable]
      public struct ParamDescLoc
      {
        public Byte param;
        public Byte paramStart;
        public Byte paramDesc;
      };

      /// <summary>
      /// With hasDefines a BYTE value is first compared with the BitFlag names stored at attribute
      /// indexes 1 and up; showHex chooses "0x0A" over "10" when no name matches.
      /// </summary>
      [Serializable]
      public struct ValueAttrib
      {
        public Boolean hasDefines;
        public Boolean showHex;
      };

      /// <summary>
      /// A len of 0xFF marks a length found at decode time, from an ArrayLen at attribute index 1
      /// or else the rest of the payload; isAscii prints each byte as a character instead of a
      /// number list.
      /// </summary>
      [Serializable]
      public struct ArrayAttrib
      {
        public Byte len;
        public Boolean isAscii;
      };

      /// <summary>
      /// The array length is (payload[paramOffes] &amp; lenMask) &gt;&gt; lenOffs; for example
      /// lenMask 0x1F, lenOffs 0 and a byte of 0x23 give 3.
      /// </summary>
      [Serializable]
      public struct ArrayLen
      {
        public Byte paramOffes;
        public Byte lenMask;
        public Byte lenOffs;
      };

      /// <summary>
      /// In STRUCT_BYTE, flagMask is tested with AND and gives TRUE or FALSE; in BYTE, CONST and
      /// MULTI_ARRAY it is compared for equality with the whole byte, so flagName names one exact
      /// value.
      /// </summary>
      [Serializable]
      public struct BitFlag

      {
        public String flagName;
        public Byte flagMask;
      };

      /// <summary>
      /// The field value is (byte &amp; fieldMask) &gt;&gt; shifter; for example fieldMask 0x70,
      /// shifter 4 and byte 0x35 give 0x30 &gt;&gt; 4 = 3.
      /// </summary>
      [Serializable]
      public struct BitField
      {
        public String fieldName;
        public Byte shifter;
        public Byte fieldMask;
      };

      /// <summary>
      /// fieldEnum holds one list of BitFlag per selector value; the selector is
      /// (payload[paramOffs] &amp; valueMask) &gt;&gt; valueOffs and picks the list, and the field
      /// value (byte &amp; fieldMask) &gt;&gt; shifter is matched against the flag masks in it.
      /// </summary>
      [Serializable]
      public struct MultiArryField
      {
        public String fieldName;
        public Byte shifter;
        public Byte fieldMask;
        public Byte paramOffs;
        public Byte valueMask;
        public Byte valueOffs;
        public ArrayList fieldEnum;

      };

      /// <summary>
      /// fieldEnum lists the names by field value: the field value (byte &amp; fieldMask) &gt;&gt;
      /// shifter is the index into it, so the order of the list matters.
      /// </summary>
      [Serializable]
      public struct FieldEnum
      {
        public String fieldName;
        public Byte shifter;
        public Byte fieldMask;
        public ArrayList fieldEnum;
      };

      /// <summary>
      /// The value's size in bytes is (payload[paramOffs + group start] &amp; sizeMask) &gt;&gt;
      /// sizeOffs; signed shows it sign-extended, showHex as hex digits.
      /// </summary>
      [Serializable]
      public struct Variant
      {
        public Byte paramOffs;
        public Byte sizeMask;
        public Byte sizeOffs;
        public Boolean signed;
        public Boolean showHex;
      };

      /// <summary>
      /// Only the root table is made here; classes are added by ReadXml, CmdClassInit or the
      /// AddClass methods.
      /// </summary>
      public ZWaveCmdClass()
      {
        classes = new ZWCLASSES();
        classes.ZwClasses = new Hashtable();
      }


      /// <summary>
      /// Writes the whole catalogue in the element layout that ReadXml and SearchAttrib read back:
      /// a cmd_class element per class, a cmd element per command, a param element per parameter,
      /// and one child element per attribute whose tag and fields depend on the parameter type and
      /// on the runtime type of the stored value.
      /// </summary>
      public void WriteXml(String filename)
      {

        // The output name gets a "new_" prefix so the source file is not overwritten; a path keeps
        // its directories.
        filename = Path.Combine(Path.GetDirectoryName(filename), "new_" + Path.GetFileName(filename));

        // The writer creates or overwrites the target file; the finally block below closes it even
        // when a cast inside the loops throws.
        XmlTextWriter w = new XmlTextWriter(filename, System.Text.Encoding.UTF8);
        try
        {
          w.Formatting = Formatting.Indented;
          // WriteStartDocument(false) writes an XML declaration marked standalone="no".
          w.WriteStartDocument(false);
          w.WriteStartElement("zw_classes");

          // These locals are reused for every entry; each assignment below copies a struct out of
          // its boxed value, so nothing written here changes the tables.
          ZWaveClass zwClass = new ZWaveClass();
          ZWaveCmd zwCmd = new ZWaveCmd();
          CmdParam zwCmdParam = new CmdParam();

          ArrayAttrib arrayAttrib = new ArrayAttrib();
          ArrayLen arrayLen = new ArrayLen();
          BitFlag bitFlag = new BitFlag();
          FieldEnum fieldEnum = new FieldEnum();
          ValueAttrib valueAttrib = new ValueAttrib();
          BitField bitField = new BitField();
          ParamDescLoc paramDescLoc = new ParamDescLoc();
          MultiArryField multiArrayField = new MultiArryField();
          Variant variant = new Variant();

          // Hashtable enumeration has no fixed order, so classes, commands and parameters may
          // appear in any order in the file; ReadXml keys everything by the "key" attribute, so
          // the order does not matter when reading back.
          foreach (DictionaryEntry classKeys in classes.ZwClasses)
          {
            w.WriteStartElement("cmd_class");

            zwClass = (ZWaveClass)classKeys.Value;
            // Keys are written as decimal text of the Byte, which ReadXml turns back with
            // Convert.ToByte.
            w.WriteAttributeString("key", classKeys.Key.ToString());
            w.WriteAttributeString("name", zwClass.cmdClassName);
            w.WriteAttributeString("help", zwClass.cmdClassHelp);

            foreach (DictionaryEntry cmdKeys in zwClass.cmd)
            {
              w.WriteStartElement("cmd");

              zwCmd = (ZWaveCmd)cmdKeys.Value;
              w.WriteAttributeString("key", cmdKeys.Key.ToString());
              w.WriteAttributeString("name", zwCmd.cmdName);
              w.WriteAttributeString("help", zwCmd.CmdHelp);
              // Boolean.ToString gives "True" or "False", which Convert.ToBoolean accepts when the
              // file is read.
              w.WriteAttributeString("cmdrecursive", zwCmd.cmdRecursive.ToString());

              // The command's own parameters, then each variant group as a parameter holding its
              // own, as ReadXml reads them.
              ArrayList paramTables = new ArrayList();
              // The list mixes one Hashtable (the plain parameters) with DictionaryEntry values
              // (each variant group), which the "as Hashtable" test below tells apart.
              paramTables.Add(zwCmd.cmdParams);
              foreach (DictionaryEntry groupKeys in zwCmd.variantGroups)
                paramTables.Add(groupKeys);
              foreach (Object paramTable in paramTables)
              {
                Hashtable cmdParams = paramTable as Hashtable;
                if (cmdParams == null)
                {
                  // For a group, a param element is opened and left open so the group's own
                  // parameters nest inside it, matching ReadXml, which reads the children of a
                  // group node as its entries; it is closed after the inner loop.
                  Variant_Group group = (Variant_Group)((DictionaryEntry)paramTable).Value;
                  w.WriteStartElement("param");
                  // The group's "key" is its starting pass number (paramKey), while "variantKey"
                  // keeps its index in variantGroups; ReadXml needs both to rebuild it.
                  w.WriteAttributeString("key", group.paramKey.ToString());
                  w.WriteAttributeString("name", group.variantGroupName);
                  w.WriteAttributeString("type", ParamType.VARIANT_GROUP.ToString());
                  // This writes 13, the code ReadXml compares against to recognise a group.
                  w.WriteAttributeString("typehashcode", ParamType.VARIANT_GROUP.GetHashCode().ToString());
                  w.WriteAttributeString("paramoffs", group.paramOffs.ToString());
                  w.WriteAttributeString("sizemask", group.sizeMask.ToString());
                  w.WriteAttributeString("sizeoffs", group.sizeOffs.ToString());
                  w.WriteAttributeString("variantKey", ((DictionaryEntry)paramTable).Key.ToString());
                  cmdParams = group.grpParams;
                }

                foreach (DictionaryEntry paramKeys in cmdParams)
                {

                  w.WriteStartElement("param");

                  zwCmdParam = (CmdParam)paramKeys.Value;
                  w.WriteAttributeString("key", paramKeys.Key.ToString());
                  w.WriteAttributeString("name", zwCmdParam.paramName);
                  w.WriteAttributeString("type", zwCmdParam.paramType.ToString());
                  // ReadXml dispatches on this number, not on the "type" name written above it.
                  w.WriteAttributeString("typehashcode", zwCmdParam.paramType.GetHashCode().ToString());
                  // An empty or null recursion type is left out, and ReadXml turns a missing
                  // encaptype back into an empty string.
                  if (!String.IsNullOrEmpty(zwCmdParam.paramRecurType))
                    w.WriteAttributeString("encaptype", zwCmdParam.paramRecurType);



                  // Attribute types that do not fit the parameter type are only reported on the
                  // console and left out of the file.
                  foreach (DictionaryEntry param_attrib in zwCmdParam.paramAttribs)
                  {
                    switch (zwCmdParam.paramType)
                    {
                    case ParamType.ARRAY:

                      // Both the fixed-length description and the variable-length rule of an array
                      // are written, each with its own key.
                      if (param_attrib.Value.GetType() == typeof(ArrayAttrib))
                      {
                        arrayAttrib = (ArrayAttrib)param_attrib.Value;

                        w.WriteStartElement("arrayattrib");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());
                        w.WriteAttributeString("is_ascii", arrayAttrib.isAscii.ToString());
                        w.WriteAttributeString("len", arrayAttrib.len.ToString());
                        w.WriteEndElement();
                      }
                      else if (param_attrib.Value.GetType() == typeof(ArrayLen))
                      {
                        arrayLen = (ArrayLen)param_attrib.Value;

                        w.WriteStartElement("arraylen");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());
                        w.WriteAttributeString("lenmask", arrayLen.lenMask.ToString());
                        w.WriteAttributeString("lenoffs", arrayLen.lenOffs.ToString());
                        w.WriteAttributeString("paramoffes", arrayLen.paramOffes.ToString());
                        w.WriteEndElement();
                      }
                      else
                        Console.WriteLine("Write ARRAY not handled");
                      break;

                    case ParamType.BIT_24:
                      // SearchAttrib's BIT_24 case accepts any child element name, so the "bit_24"
                      // tag only labels the entry.
                      if (param_attrib.Value.GetType() == valueAttrib.GetType())
                      {
                        valueAttrib = (ValueAttrib)param_attrib.Value;

                        w.WriteStartElement("bit_24");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());
                        w.WriteAttributeString("hasdefines", valueAttrib.hasDefines.ToString());
                        w.WriteAttributeString("showhex", valueAttrib.showHex.ToString());
                        w.WriteEndElement();
                      }
                      else
                        Console.WriteLine("Write BIT_24 not handled");
                      break;

                    case ParamType.BITMASK:
                      // SearchAttrib's BITMASK case reads any child element as a ParamDescLoc.
                      if (param_attrib.Value.GetType() == paramDescLoc.GetType())
                      {
                        paramDescLoc = (ParamDescLoc)param_attrib.Value;

                        w.WriteStartElement("bitmask");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());
                        w.WriteAttributeString("param", paramDescLoc.param.ToString());
                        w.WriteAttributeString("paramdesc", paramDescLoc.paramDesc.ToString());
                        w.WriteAttributeString("paramstart", paramDescLoc.paramStart.ToString());
                        w.WriteEndElement();
                      }
                      else
                        Console.WriteLine("Write BITMASK not handled");
                      break;

                    case ParamType.BYTE:
                      if (param_attrib.Value.GetType() == valueAttrib.GetType())
                      {
                        valueAttrib = (ValueAttrib)param_attrib.Value;

                        w.WriteStartElement("valueattrib");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());
                        w.WriteAttributeString("hasdefines", valueAttrib.hasDefines.ToString());
                        w.WriteAttributeString("showhex", valueAttrib.showHex.ToString());
                        w.WriteEndElement();
                      }
                      else if (param_attrib.Value.GetType() == bitFlag.GetType())
                      {
                        bitFlag = (ZW_cmd_classes.ZWaveCmdClass.BitFlag)param_attrib.Value;

                        w.WriteStartElement("bitflag");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());
                        w.WriteAttributeString("flagname", bitFlag.flagName.ToString());
                        w.WriteAttributeString("flagmask", bitFlag.flagMask.ToString());
                        w.WriteEndElement();
                      }
                      else if (param_attrib.Value.GetType() != typeof(String))
                        Console.WriteLine("Write BYTE not handled");
                      break;

                    case ParamType.CONST:
                      if (param_attrib.Value.GetType() == bitFlag.GetType())
                      {
                        bitFlag = (ZW_cmd_classes.ZWaveCmdClass.BitFlag)param_attrib.Value;

                        w.WriteStartElement("const");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());
                        w.WriteAttributeString("flagname", bitFlag.flagName.ToString());
                        w.WriteAttributeString("flagmask", bitFlag.flagMask.ToString());
                        w.WriteEndElement();
                      }
                      else
                        Console.WriteLine("Write CONST not handled");
                      break;

                    case ParamType.DWORD:
                      if (param_attrib.Value.GetType() == valueAttrib.GetType())
                      {
                        valueAttrib = (ValueAttrib)param_attrib.Value;

                        w.WriteStartElement("dword");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());
                        w.WriteAttributeString("hasdefines", valueAttrib.hasDefines.ToString());
                        w.WriteAttributeString("showhex", valueAttrib.showHex.ToString());
                        w.WriteEndElement();
                      }
                      else
                        Console.WriteLine("Write DWORD not handled");
                      break;

                    case ParamType.ENUM:
                      // An ENUM keeps each name under the value it stands for, so getParams can
                      // look the name up by the payload byte.
                      if (param_attrib.Value.GetType() == typeof(String))
                      {
                        w.WriteStartElement("enum");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());
                        w.WriteAttributeString("name", param_attrib.Value.ToString());
                        w.WriteEndElement();
                      }
                      else if (param_attrib.Value.GetType() == valueAttrib.GetType())
                      {
                        valueAttrib = (ValueAttrib)param_attrib.Value;

                        w.WriteStartElement("valueattrib");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());
                        w.WriteAttributeString("hasdefines", valueAttrib.hasDefines.ToString());
                        w.WriteAttributeString("showhex", valueAttrib.showHex.ToString());
                        w.WriteEndElement();
                      }
                      else
                        Console.WriteLine("Write ENUM not handled");
                      break;
                    case ParamType.ENUM_ARRAY:
                      if (param_attrib.Value.GetType() == typeof(String))
                      {
                        w.WriteStartElement("enum");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());
                        w.WriteAttributeString("name", param_attrib.Value.ToString());
                        w.WriteEndElement();
                      }
                      else if (param_attrib.Value.GetType() != typeof(int))
                        Console.WriteLine("Write ENUM_ARRAY not handled");
                      break;

                    case ParamType.MULTI_ARRAY:
                      // A multi_array wrapper is written for every attribute, and SearchAttrib
                      // reads the children of that wrapper. Every bitflag in one list carries the
                      // list's key, so reading them back with the bit-flag overload of AddAttrib
                      // gathers them into one list again.
                      w.WriteStartElement("multi_array");
                      if (param_attrib.Value.GetType() == typeof(ArrayList))
                      {
                        ArrayList entriesArray = (ArrayList)param_attrib.Value;

                        foreach (BitFlag entry in entriesArray)
                        {
                          bitFlag = entry;

                          w.WriteStartElement("bitflag");
                          w.WriteAttributeString("key", param_attrib.Key.ToString());
                          w.WriteAttributeString("flagname", bitFlag.flagName.ToString());
                          w.WriteAttributeString("flagmask", bitFlag.flagMask.ToString());
                          w.WriteEndElement();
                        }
                      }
                      else if (param_attrib.Value.GetType() == paramDescLoc.GetType())
                      {
                        paramDescLoc = (ParamDescLoc)param_attrib.Value;

                        w.WriteStartElement("paramdescloc");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());
                        w.WriteAttributeString("param", paramDescLoc.param.ToString());
                        w.WriteAttributeString("paramdesc", paramDescLoc.paramDesc.ToString());
                        w.WriteAttributeString("paramstart", paramDescLoc.paramStart.ToString());
                        w.WriteEndElement();
                      }
                      else
                        Console.WriteLine("Write MULTI_ARRAY not handled");
                      w.WriteEndElement();
                      break;



                    case ParamType.STRUCT_BYTE:
                      // to determine the type of the value, we need to use a local variable
                      Type XmlparamType = param_attrib.Value.GetType();

                      if (XmlparamType == bitFlag.GetType())
                      {
                        w.WriteStartElement("bitflag");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());

                        bitFlag = (ZW_cmd_classes.ZWaveCmdClass.BitFlag)param_attrib.Value;

                        w.WriteAttributeString("flagname", bitFlag.flagName.ToString());
                        w.WriteAttributeString("flagmask", bitFlag.flagMask.ToString());
                        w.WriteEndElement();
                      }
                      else if (XmlparamType == bitField.GetType())
                      {
                        w.WriteStartElement("bitfield");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());

                        bitField = (ZW_cmd_classes.ZWaveCmdClass.BitField)param_attrib.Value;

                        w.WriteAttributeString("fieldname", bitField.fieldName.ToString());
                        w.WriteAttributeString("fieldmask", bitField.fieldMask.ToString());
                        w.WriteAttributeString("shifter", bitField.shifter.ToString());
                        w.WriteEndElement();

                      }
                      else if (XmlparamType == fieldEnum.GetType())
                      {
                        w.WriteStartElement("fieldenum");
                        w.WriteAttributeString("key", param_attrib.Key.ToString());

                        fieldEnum = (ZW_cmd_classes.ZWaveCmdClass.FieldEnum)param_attrib.Value;

                        w.WriteAttributeString("fieldname", fieldEnum.fieldName.ToString());
                        w.WriteAttributeString("fieldmask", fieldEnum.fieldMask.ToString());
                        w.WriteAttributeString("shifter", fieldEnum.shifter.ToString());

                        // Each name becomes a nested fieldenum element with a single "value"
                        // attribute; SearchAttrib reads the first attribute of each one in
                        // document order, which keeps the list index equal to the field value.
                        for (int i = 0; i < fieldEnum.fieldEnum.Count; i++)
                        {
                          w.WriteStartElement("fieldenum");
                          w.WriteAttributeString("value", fieldEnum.fieldEnum[i].ToString());
                          w.WriteEndElement();
                        }
                        w.WriteEndElement();

                      }
                      else if (XmlparamType == multiArrayField.GetType())
                      {
                        w.WriteStartElement("multiarrayfield");

                        multiArrayField = (ZW_cmd_classes.ZWaveCmdClass.MultiArryField)param_attrib.Value;

                        w.WriteAttributeString("fieldname", multiArrayField.fieldName.ToString());
                        w.WriteAttributeString("fieldmask", multiArrayField.fieldMask.ToString());
                        w.WriteAttributeString("paramoffs", multiArrayField.paramOffs.ToString());
                        w.WriteAttributeString("valuemask", multiArrayField.valueMask.ToString());
                        w.WriteAttributeString("valueoffs", multiArrayField.valueOffs.ToString());
                        w.WriteAttributeString("fieldenum", multiArrayField.fieldEnum.ToString());
                        w.WriteEndElement();
                      }
                      else
                        Console.WriteLine("Write STRUCT_BYTE not handled : " + XmlparamType.Name.ToString());
                      break;

                    case ParamType.VARIANT:
                      if (param_attrib.Value.GetType() == variant.GetType())
                      {
                        variant = (ZW_cmd_classes.ZWaveCmdClass.Variant)param_attrib.Value;

                        w.WriteStartElement("variant");
                        // No key is written here; SearchAttrib's VARIANT case keeps key 0, which
                        // is the index getParams reads the Variant from.
                        w.WriteAttributeString("paramoffs", variant.paramOffs.ToString());
                        w.WriteAttributeString("showhex", variant.showHex.ToString());
                        w.WriteAttributeString("signed", variant.signed.ToString());
                        w.WriteAttributeString("sizemask", variant.sizeMask.ToString());
                        w.WriteAttributeString("sizeoffs", variant.sizeOffs.ToString());
                        w.WriteEndElement();

                      }
                      else
                        Console.WriteLine("Write VARIANT not handled");
                      break;

                  
                    case ParamType.WORD:
                      if (param_attrib.Value.GetType() == valueAttrib.GetType())
                      {
                        valueAttrib = (ValueAttrib)param_attrib.Value;

                        w.WriteStartElement("word");
                        // No key is written for a WORD either; SearchAttrib stores it at index 0,
                        // where getParams reads it.
                        w.WriteAttributeString("hasdefines", valueAttrib.hasDefines.ToString());
                        w.WriteAttributeString("showhex", valueAttrib.showHex.ToString());
                        w.WriteEndElement();
                      }
                      else
                        Console.WriteLine("Write WORD not handled");
                      break;

                    }

                  }
                  // Closes the param element opened for this parameter.
                  w.WriteEndElement();
                }
                // Only the plain parameter table is this exact reference, so the extra close
                // applies to group entries and ends the group element opened above.
                if (paramTable != zwCmd.cmdParams)
                  w.WriteEndElement();
              }
              w.WriteEndElement();
            }
            w.WriteEndElement();
          }
          w.WriteEndElement();
        }
        finally
        {
          // Closing the writer flushes the remaining output and releases the file.
          w.Close();
        }
      }


      /// <summary>
      /// Parses the file and rebuilds its classes, commands, parameters and attributes through the
      /// Add methods, on top of whatever the catalogue already holds; a class or command read again
      /// replaces the earlier entry together with everything under it. Each class and command
      /// element needs key, name and help attributes, each parameter element key, name and
      /// typehashcode; a missing attribute makes the indexer return null and the .Value access
      /// throw, and a key outside 0 to 255 makes Convert.ToByte throw.
      /// </summary>
      public void ReadXml(String filename)
      {
        // Environment.TickCount counts milliseconds, so the "ticks" printed at the end are
        // milliseconds of load and build time.
        int T1=0, T2=0;


        //Get system time
        T1 = Environment.TickCount;
        // Reused for every variant group; AddVariantGroup only copies its paramOffs, sizeMask and
        // sizeOffs.
        Variant_Group variant_group = new Variant_Group();

        Stream fs = File.OpenRead(filename);

        Byte cmdClassKey, cmdKey, paramKey, variantKey;
        String cmdClassName, cmdClassHelp, cmdName, cmdHelp, paramRecurType, paramName;
        bool cmdRecursive;
        Byte paramHash;

        XmlDocument xmldoc = new XmlDocument();
        // With no resolver, neither the document nor the reader fetches external DTDs or entities
        // while loading.
        xmldoc.XmlResolver = null;
        XmlTextReader xmlTextReader = new XmlTextReader(fs);
        xmlTextReader.XmlResolver = null;
        try
        {
          xmldoc.Load(xmlTextReader);
        }
        finally
        {
          // The document is read whole here, so the file is closed before it is walked.
          fs.Close();
        }

        // The root's name is not checked; every child of it is treated as a command class.
        XmlNode classesNode = xmldoc.DocumentElement;  //get access to all command classes

        XmlNodeList classesNodeList = classesNode.ChildNodes; //XmlDocument node list of each command class
        foreach (XmlNode classNode in classesNodeList)    //For each node in the tree of command classes
        {
          XmlNodeList cmdNodeList = classNode.ChildNodes; //the cmd nodes in the class
          cmdClassKey = Convert.ToByte(classNode.Attributes["key"].Value);  //access the class key
          cmdClassName = classNode.Attributes["name"].Value;  //access the class name
          cmdClassHelp = classNode.Attributes["help"].Value;  //access the help attribute
          // The class must be added before its commands, because AddCmd looks the class up by key.
          AddClass(cmdClassKey, cmdClassName, cmdClassHelp);

          foreach (XmlNode cmdNode in cmdNodeList)  //for each node in the list of cmd in the class
          {
            XmlNodeList paramNodeList = cmdNode.ChildNodes; //the parameter nodes in the command
            cmdKey = Convert.ToByte(cmdNode.Attributes["key"].Value);//access the command key
            cmdName = cmdNode.Attributes["name"].Value;       //access the command name
            cmdHelp = cmdNode.Attributes["help"].Value;       //access the command help tag

            // cmdrecursive is optional and defaults to false when absent.
            if(cmdNode.Attributes["cmdrecursive"]!=null)    //if the node exsists, see XML format doc !
              cmdRecursive = Convert.ToBoolean(cmdNode.Attributes["cmdrecursive"].Value);
            else
              cmdRecursive = false;

            // The help text becomes the command's readable name; the command must exist before
            // AddParam or AddVariantGroup can find it.
            AddCmd(cmdClassKey, cmdName, cmdRecursive, cmdHelp, cmdKey);

            // ENCAPSULATED VARIANT SUPPORT
            #region

            foreach (XmlNode paramNode in paramNodeList)  //for each parameter node in the command
            {
              paramKey = Convert.ToByte(paramNode.Attributes["key"].Value);   //access the param key
              paramName = paramNode.Attributes["name"].Value;           //access the param name
              // The type code decides how the node and its children are read; the "type" name
              // attribute is ignored.
              paramHash = Convert.ToByte(paramNode.Attributes["typehashcode"].Value);      //access the param typehashcode

                //if node (variant_group) is VARIANT Group type
              if (paramHash == (Byte)ParamType.VARIANT_GROUP)
              {
                variant_group.paramOffs = Convert.ToByte(paramNode.Attributes["paramoffs"].Value);
                variant_group.sizeMask = Convert.ToByte(paramNode.Attributes["sizemask"].Value);
                variant_group.sizeOffs = Convert.ToByte(paramNode.Attributes["sizeoffs"].Value);
                // variantKey chooses the group's slot in variantGroups, while paramKey records the
                // pass number at which getParams starts the group.
                variantKey = Convert.ToByte(paramNode.Attributes["variantKey"].Value);

                // The group must exist before its entries, because AddEncapParam and
                // AddEncapAttrib look it up by variantKey.
                AddVariantGroup(cmdClassKey, cmdKey, paramName, variantKey, paramKey, variant_group);

                foreach (XmlNode encapParamNode in paramNode) /*FOR EACH VARIANT_GROUP ENTRY*/
                {
                  // Entry keys are offsets from the start of the group, matching how getParams
                  // computes iter − base.
                  Byte encapParamKey = Convert.ToByte(encapParamNode.Attributes["key"].Value);
                  String encapParamName = encapParamNode.Attributes["name"].Value;
                  Byte paramEncapHash = Convert.ToByte(encapParamNode.Attributes["typehashcode"].Value);
                  String paramEncapRecurType;

                  if (encapParamNode.Attributes["encaptype"] != null)
                    paramEncapRecurType = encapParamNode.Attributes["encaptype"].Value;
                  else
                    paramEncapRecurType = "";

                  AddEncapParam(cmdClassKey, cmdKey, variantKey, encapParamKey, encapParamName, (ParamType)paramEncapHash, paramEncapRecurType);
                  // Passing true sends the attributes to the group entry rather than to a plain
                  // parameter with the same key.
                  SearchAttrib(encapParamNode, paramEncapHash, cmdClassKey, cmdKey, encapParamKey, true, variantKey);
                }


              }
              else
              {
                if (paramNode.Attributes["encaptype"] != null)
                  paramRecurType = paramNode.Attributes["encaptype"].Value;
                else
                  paramRecurType = "";

                AddParam(cmdClassKey, cmdKey, paramName, paramKey, (ParamType)paramHash, paramRecurType);
                // The trailing 0 is an unused group key here, since encapsulated is false.
                SearchAttrib(paramNode, paramHash, cmdClassKey, cmdKey, paramKey, false, 0);

              }

            }
            #endregion
          }
        }


      //Get system time
      T2 = Environment.TickCount;

      Console.WriteLine("ReadXML     : " + Convert.ToString(T2 - T1) + " ticks");

      }

      /// <summary>
      /// Turns each child element of one parameter node into an attribute struct chosen by the
      /// parameter's type code and stores it with AddAttrib or, for entries of a variant group,
      /// AddEncapAttrib. The struct locals are reused from child to child; storing one boxes a
      /// copy, so later changes to a local do not alter what was stored. Unknown type codes or
      /// child names are only reported on the console.
      /// </summary>
      public void SearchAttrib(
                    XmlNode param, Byte paramtypehashcode, Byte class_key, Byte cmd_key,
                    Byte param_key, Boolean encapsulated, Byte variantKey
                              )
      {


        ArrayAttrib arrayAttrib = new ArrayAttrib();
        ArrayLen arrayLen = new ArrayLen();
        BitFlag bitFlag = new BitFlag();
        FieldEnum fieldEnum = new FieldEnum();
        ValueAttrib valueAttrib = new ValueAttrib();
        BitField bitField = new BitField();
        ParamDescLoc paramDescLoc = new ParamDescLoc();
        Variant variant = new Variant();

        String attribType;
        Byte key;
        String enumArrayName;
        foreach (XmlNode level5 in param)
        {
          attribType = level5.Name; /* arrayattrib, arraylen, bitflag, valueattrib, etc... */
          // The key is reset for each child; the WORD and VARIANT cases never read one, so their
          // attribute always lands at index 0, where getParams expects it.
          key = 0;
          switch (paramtypehashcode)
          {
          // An array may have an arrayattrib (fixed length and ASCII flag) and an arraylen (where
          // a variable length is read); getParams expects them at keys 0 and 1.
          case (Byte)ParamType.ARRAY: /* arrayattrib, arraylen */
            if (attribType == "arrayattrib")
            {
              key = Convert.ToByte(level5.Attributes["key"].Value);
              arrayAttrib.isAscii = Convert.ToBoolean(level5.Attributes["is_ascii"].Value);
              arrayAttrib.len = Convert.ToByte(level5.Attributes["len"].Value);

              if (encapsulated)
                AddEncapAttrib(class_key, cmd_key, param_key, key, arrayAttrib, variantKey);
              else
                AddAttrib(class_key, cmd_key, param_key, key, arrayAttrib);

            }
            else if (attribType == "arraylen")
            {
              key = Convert.ToByte(level5.Attributes["key"].Value);
              arrayLen.lenMask = Convert.ToByte(level5.Attributes["lenmask"].Value);
              arrayLen.lenOffs = Convert.ToByte(level5.Attributes["lenoffs"].Value);
              arrayLen.paramOffes = Convert.ToByte(level5.Attributes["paramoffes"].Value);


              if (encapsulated)
                AddEncapAttrib(class_key, cmd_key, param_key, key, arrayLen, variantKey);
              else
                AddAttrib(class_key, cmd_key, param_key, key, arrayLen);
            }
            else
              Console.WriteLine("ARRAY not handled - text : " + attribType);
            break;
          // Any child name is accepted for BIT_24 and read as a ValueAttrib.
          case (Byte)ParamType.BIT_24: /* valueattrib */
            key = Convert.ToByte(level5.Attributes["key"].Value);
            valueAttrib.hasDefines = Convert.ToBoolean(level5.Attributes["hasdefines"].Value);
            valueAttrib.showHex = Convert.ToBoolean(level5.Attributes["showhex"].Value);

            if (encapsulated)
              AddEncapAttrib(class_key, cmd_key, param_key, key, valueAttrib, variantKey);
            else
              AddAttrib(class_key, cmd_key, param_key, key, valueAttrib);
            break;
          // Any child name is accepted and read as a ParamDescLoc; getParams reads it from key 0
          // and may read an Int32 at key 1, which this method never creates.
          case (Byte)ParamType.BITMASK: /* paramdescloc */
            key = Convert.ToByte(level5.Attributes["key"].Value);
            paramDescLoc.param = Convert.ToByte(level5.Attributes["param"].Value);
            paramDescLoc.paramDesc = Convert.ToByte(level5.Attributes["paramdesc"].Value);
            paramDescLoc.paramStart = Convert.ToByte(level5.Attributes["paramstart"].Value);

            if (encapsulated)
              AddEncapAttrib(class_key, cmd_key, param_key, key, paramDescLoc, variantKey);
            else
              AddAttrib(class_key, cmd_key, param_key, key, paramDescLoc);
            break;
          case (Byte)ParamType.BYTE: /* bitflag, valueattrib */
            // The key is read before the name is checked, so even an unhandled child must carry a
            // key attribute.
            key = Convert.ToByte(level5.Attributes["key"].Value);

            // BitFlag entries give names to exact byte values and are only used when the
            // ValueAttrib at key 0 has hasdefines set; getParams tries keys 1 up to Count − 1.
            if (attribType == "bitflag")
            {
              bitFlag.flagName = level5.Attributes["flagname"].Value;
              bitFlag.flagMask = Convert.ToByte(level5.Attributes["flagmask"].Value);

              if (encapsulated)
                AddEncapAttrib(class_key, cmd_key, param_key, key, bitFlag, variantKey);
              else
                AddAttrib(class_key, cmd_key, param_key, key, bitFlag);
            }
            else if (attribType == "valueattrib")
            {
              valueAttrib.hasDefines = Convert.ToBoolean(level5.Attributes["hasdefines"].Value);
              valueAttrib.showHex = Convert.ToBoolean(level5.Attributes["showhex"].Value);

              if (encapsulated)
                AddEncapAttrib(class_key, cmd_key, param_key, key, valueAttrib, variantKey);
              else
                AddAttrib(class_key, cmd_key, param_key, key, valueAttrib);
            }
            else
              Console.WriteLine("BYTE not handled - text : " + attribType);
            break;
          // Each child names one exact value; getParams tries keys 0 up to Count − 1 in turn, so
          // the keys must run from 0 without gaps.
          case (Byte)ParamType.CONST: /* bitflag */
            key = Convert.ToByte(level5.Attributes["key"].Value);
            bitFlag.flagName = level5.Attributes["flagname"].Value;
            bitFlag.flagMask = Convert.ToByte(level5.Attributes["flagmask"].Value);

            if (encapsulated)
              AddEncapAttrib(class_key, cmd_key, param_key, key, bitFlag, variantKey);
            else
              AddAttrib(class_key, cmd_key, param_key, key, bitFlag);
            break;
          case (Byte)ParamType.DWORD: /* valueattrib */
            key = Convert.ToByte(level5.Attributes["key"].Value);
            valueAttrib.hasDefines = Convert.ToBoolean(level5.Attributes["hasdefines"].Value);
            valueAttrib.showHex = Convert.ToBoolean(level5.Attributes["showhex"].Value);

            if (encapsulated)
              AddEncapAttrib(class_key, cmd_key, param_key, key, valueAttrib, variantKey);
            else
              AddAttrib(class_key, cmd_key, param_key, key, valueAttrib);
            break;
          // For ENUM the key is the payload value itself, while for ENUM_ARRAY getParams looks
          // names up at value + 1, so ENUM_ARRAY keys must be one above the value they name.
          case (Byte)ParamType.ENUM: /* enumvalue, valueattrib */
          case (Byte)ParamType.ENUM_ARRAY:
            key = Convert.ToByte(level5.Attributes["key"].Value);

            if (level5.Name == "enum")
            {
              enumArrayName = level5.Attributes["name"].Value;

              if (encapsulated)
                AddEncapAttrib(class_key, cmd_key, param_key, key, enumArrayName, variantKey);
              else
                AddAttrib(class_key, cmd_key, param_key, key, enumArrayName);
            }
            else if (level5.Name == "valueattrib")
            {
              valueAttrib.hasDefines = Convert.ToBoolean(level5.Attributes["hasdefines"].Value);
              valueAttrib.showHex = Convert.ToBoolean(level5.Attributes["showhex"].Value);

              if (encapsulated)
                AddEncapAttrib(class_key, cmd_key, param_key, key, valueAttrib, variantKey);
              else
                AddAttrib(class_key, cmd_key, param_key, key, valueAttrib);

            }
            break;
          // The children of each multi_array wrapper are read. Bitflags sharing a key are added to
          // one list through the bit-flag overload; getParams takes the list at key type + 1 for a
          // selector type and the paramdescloc at key 0.
          case (Byte)ParamType.MULTI_ARRAY: /* bitflag, paramdescloc */
            foreach (XmlNode level6 in level5)
            {
              key = Convert.ToByte(level6.Attributes["key"].Value);

              if (level6.Name == "bitflag")
              {
                bitFlag.flagName = level6.Attributes["flagname"].Value;
                bitFlag.flagMask = Convert.ToByte(level6.Attributes["flagmask"].Value);

                if (encapsulated)
                  AddEncapAttrib(class_key, cmd_key, param_key, key, bitFlag, true, variantKey);
                else
                  AddAttrib(class_key, cmd_key, param_key, key, bitFlag, true);

              }
              else if (level6.Name == "paramdescloc")
              {
                paramDescLoc.param = Convert.ToByte(level6.Attributes["param"].Value);
                paramDescLoc.paramDesc = Convert.ToByte(level6.Attributes["paramdesc"].Value);
                paramDescLoc.paramStart = Convert.ToByte(level6.Attributes["paramstart"].Value);

                if (encapsulated)
                  AddEncapAttrib(class_key, cmd_key, param_key, key, paramDescLoc, variantKey);
                else
                  AddAttrib(class_key, cmd_key, param_key, key, paramDescLoc);
              }
              else
                Console.WriteLine("MULTI_ARRAY not handled - text : " + attribType);
            }

            break;
          case (Byte)ParamType.STRUCT_BYTE: /* fieldenum, bitfield, bitflag */

            // The children are taken from the parameter node itself; each is stored at its own
            // key, and a later child with the same key replaces the earlier one. getParams reads
            // keys 0 up to Count − 1, one output line each.
            foreach (XmlNode level6 in param)
            {
              attribType = level6.Name; /* arrayattrib, arraylen, bitflag, valueattrib, etc... */
              key = Convert.ToByte(level6.Attributes["key"].Value);

              if (attribType == "bitfield")
              {
                bitField.fieldName = level6.Attributes["fieldname"].Value;
                bitField.fieldMask = Convert.ToByte(level6.Attributes["fieldmask"].Value);
                bitField.shifter = Convert.ToByte(level6.Attributes["shifter"].Value);

                if (encapsulated)
                  AddEncapAttrib(class_key, cmd_key, param_key, key, bitField, variantKey);
                else
                  AddAttrib(class_key, cmd_key, param_key, key, bitField);

              }
              else if (attribType == "bitflag")
              {
                bitFlag.flagName = level6.Attributes["flagname"].Value;
                bitFlag.flagMask = Convert.ToByte(level6.Attributes["flagmask"].Value);


                if (encapsulated)
                  AddEncapAttrib(class_key, cmd_key, param_key, key, bitFlag, variantKey);
                else
                  AddAttrib(class_key, cmd_key, param_key, key, bitFlag);


              }
              else if (attribType == "fieldenum")
              {
                fieldEnum.fieldName = level6.Attributes["fieldname"].Value;
                fieldEnum.fieldMask = Convert.ToByte(level6.Attributes["fieldmask"].Value);
                fieldEnum.shifter = Convert.ToByte(level6.Attributes["shifter"].Value);
                // A fresh list per fieldenum keeps separate fields from sharing one list.
                fieldEnum.fieldEnum = new ArrayList();
                foreach (XmlNode level7 in level6)
                {
                  // Only the first attribute of each nested element is used, and list order sets
                  // the field value each name stands for.
                  fieldEnum.fieldEnum.Add(level7.Attributes[0].Value);

                }
                if (encapsulated)
                  AddEncapAttrib(class_key, cmd_key, param_key, key, fieldEnum, variantKey);
                else
                  AddAttrib(class_key, cmd_key, param_key, key, fieldEnum);
              }
              else
                Console.WriteLine("STRUCT_BYTE not handled - text : " + attribType);
            }

            break;
          // key stays 0 here, which is the index getParams reads the Variant from.
          case (Byte)ParamType.VARIANT:

            variant.paramOffs = Convert.ToByte(level5.Attributes["paramoffs"].Value);
            variant.showHex = Convert.ToBoolean(level5.Attributes["showhex"].Value);
            variant.signed = Convert.ToBoolean(level5.Attributes["signed"].Value);
            variant.sizeMask = Convert.ToByte(level5.Attributes["sizemask"].Value);
            variant.sizeOffs = Convert.ToByte(level5.Attributes["sizeoffs"].Value);

            if (encapsulated)
              AddEncapAttrib(class_key, cmd_key, param_key, key, variant, variantKey);
            else
              AddAttrib(class_key, cmd_key, param_key, key, variant);


            break;

          // No key is read; the ValueAttrib goes to index 0.
          case (Byte)ParamType.WORD: /* valueattrib */
            valueAttrib.hasDefines = Convert.ToBoolean(level5.Attributes["hasdefines"].Value);
            valueAttrib.showHex = Convert.ToBoolean(level5.Attributes["showhex"].Value);

            if (encapsulated)
              AddEncapAttrib(class_key, cmd_key, param_key, key, valueAttrib, variantKey);
            else
              AddAttrib(class_key, cmd_key, param_key, key, valueAttrib);
            break;
          // VARIANT_GROUP codes never reach this method from ReadXml, which handles groups itself.
          default:
            Console.WriteLine("ParamType not handled - paramtypehashcode : " + paramtypehashcode.ToString());
            break;

          }
        }
      }


      public ArrayList GetClssKeys()
      {
        // The keys are boxed Bytes in Hashtable order, which is not sorted; the list is a copy, so
        // changing it does not change the catalogue.
        ArrayList keys = new ArrayList(classes.ZwClasses.Keys);

        return keys;
      }



      /// <summary>
      /// Reads the system command file when it exists, otherwise the custom one, otherwise nothing,
      /// and returns and keeps the kind loaded. new Uri(path).LocalPath needs an absolute path,
      /// which both defaults are since they start from the assembly's directory. Calling it again
      /// reads the file again over the current tables.
      /// </summary>
      public ZWaveCmdClsType CmdClassInit()
      {
        if (File.Exists(new Uri(XMLsysCmdFile).LocalPath))
        {
          // read cmd classes from xml
          ReadXml(new Uri(XMLsysCmdFile).LocalPath);
          cmdClassesType = ZWaveCmdClsType.ZW_CLASS_PROTOCOL;
        }
        else if (File.Exists(new Uri(XMLcmdClassFile).LocalPath))
        {
          // read cmd classes from xml
          ReadXml(new Uri(XMLcmdClassFile).LocalPath);
          cmdClassesType = ZWaveCmdClsType.ZW_CLASS_APPL;
        }
        else
          cmdClassesType = ZWaveCmdClsType.ZW_CLASS_NONE;

        return cmdClassesType;
      }

      /// <summary>
      /// The getter returns a copy of the struct, but the copy holds the same ZwClasses Hashtable,
      /// so changes made through it reach this instance; the setter swaps in another table
      /// entirely.
      /// </summary>
      public ZW_cmd_classes.ZWaveCmdClass.ZWCLASSES CmdClasses
      {
        get { return classes; }
        set { classes = value; }
      }

      /// <summary>
      /// Derives the readable name by title-casing the class name: for example "SWITCH_BINARY"
      /// becomes "SWITCH BINARY" and then "Switch Binary", since each letter that follows a
      /// non-space is lowered.
      /// </summary>
      public void AddClass(Byte cmdClassKey, String className)
      {
        String s, S;
        Boolean first;
        S = "";
        s = className.ToUpper().Replace('_', ' ').Trim();
        first = false;

        // first is false at the start and after each space, so only the first letter of each word
        // stays upper case; repeated spaces are kept as they are.
        foreach (char c in s)
        {
          String sLetter = c.ToString().ToUpper();
          if (first==true)
            sLetter = sLetter.ToLower();
          S += sLetter;
          if (c == ' ')
            first = false;
          else
            first = true;
        }

        this.AddClass(cmdClassKey, className, S); 
                
      }



      /// <summary>
      /// Stores a new class with an empty command table at classValue, replacing any class already
      /// at that key together with all its commands.
      /// </summary>
      public void AddClass(Byte classValue, String className, String friendlyName)
      {
        ZWaveClass cmdClass = new ZWaveClass();

        cmdClass.cmd = new Hashtable();
        cmdClass.cmdClassName = className;
        cmdClass.cmdClassHelp = friendlyName;
        classes.ZwClasses[classValue] = cmdClass;

      }




      /// <summary>
      /// Removes the class and every command under it; Hashtable.Remove does nothing when the key
      /// is absent.
      /// </summary>
      public void RemoveClass(Byte classKey)
      {
        classes.ZwClasses.Remove(classKey);
      }


      /// <summary>
      /// Uses cmd.Value as the command key and cmd.Name for both the stored name and the derived
      /// readable name.
      /// </summary>
      public void AddCmd(Byte cmdClassKey, Boolean cmdrecursive, cmdDes cmd)
      {
        AddCmd(cmdClassKey, cmd.Name, cmdrecursive, cmd.Value);
      }

      /// <summary>
      /// Derives the readable name: a leading "CMD_" is dropped and the rest title-cased, so
      /// "CMD_BASIC_SET" becomes "Basic Set", while a name without the prefix, such as "BASIC_GET",
      /// becomes "Basic Get".
      /// </summary>
      public void AddCmd(Byte cmdClassKey, String cmdName, Boolean cmdrecursive, Byte cmdValue)
      {
        String s, S;
        // A leading "CMD_" is removed.
        if (cmdName.ToUpper().IndexOf("CMD_") == 0)
          s = cmdName.ToUpper().Replace('_', ' ').Remove(0, "CMD_".Length).Trim();
        else
          s = cmdName.ToUpper().Replace('_', ' ').Trim();
        S = "";
        Boolean first = false;
        foreach (char c in s)
        {
          String sLetter = c.ToString().ToUpper();
          if (first == true)
            sLetter = sLetter.ToLower();
          S += sLetter;
          if (c == ' ')
            first = false;
          else
            first = true;
        }

        AddCmd(cmdClassKey, cmdName, cmdrecursive, S, cmdValue);

      }




      /// <summary>
      /// Adds or replaces the command at cmdValue with empty parameter and group tables. The class
      /// must already exist: a missing key returns null, and unboxing null into ZWaveClass throws.
      /// The write works on the copied class because its cmd table is shared.
      /// </summary>
      public void AddCmd(Byte cmdClassKey,
                         String cmdName, Boolean cmdrecursive,
                         String cmdFriendlyName, Byte cmdValue)
      {
        ZWaveCmd Cmd = new ZWaveCmd();
        Cmd.cmdParams = new Hashtable();
        Cmd.variantGroups = new Hashtable();
        ZWaveClass zWcmdClass = (ZWaveClass)this.classes.ZwClasses[cmdClassKey];
        Cmd.cmdName = cmdName;
        Cmd.CmdHelp = cmdFriendlyName;
        Cmd.cmdRecursive = cmdrecursive;
        zWcmdClass.cmd[cmdValue] = Cmd;
      }


      /// <summary>
      /// The class must exist; a missing command key is ignored by Hashtable.Remove.
      /// </summary>
      public void RemoveCmd(Byte cmdClassKey, Byte cmdKey)
      {
        ((ZWaveClass)classes.ZwClasses[cmdClassKey]).cmd.Remove(cmdKey);
      }

      /// <summary>
      /// Stores a parameter with an empty attribute table at paramNo, replacing any parameter at
      /// that key with its attributes; the class and command must exist.
      /// </summary>
      public void AddParam(Byte classKey, Byte cmdKey,
                           String paramName, Byte paramNo,
                           ParamType paramType, String paramRecurType)
      {
        CmdParam zWparam = new CmdParam();
        zWparam.paramAttribs = new Hashtable();

        ZWaveClass zwcmdClass = (ZWaveClass)classes.ZwClasses[classKey];
        ZWaveCmd Cmd = (ZWaveCmd)zwcmdClass.cmd[cmdKey];

        zWparam.paramName = paramName;
        zWparam.paramType = paramType;
        zWparam.paramRecurType = paramRecurType;
        Cmd.cmdParams[paramNo] = zWparam;
      }

      /// <summary>
      /// Only the three size fields of variant_group are copied; the group gets a fresh entry
      /// table, so an existing group at variantKey loses its entries. It must be added before
      /// AddEncapParam can fill it.
      /// </summary>
      public void AddVariantGroup(Byte classKey, Byte cmdKey,
                           String groupName, Byte variantKey, Byte paramKey,
                           Variant_Group variant_group)
      {
        Variant_Group zwVariant = new Variant_Group();
        zwVariant.grpParams = new Hashtable();

        ZWaveClass zwcmdClass = (ZWaveClass)classes.ZwClasses[classKey];
        ZWaveCmd zwCmd = (ZWaveCmd)zwcmdClass.cmd[cmdKey];

        zwVariant.variantGroupName = groupName;
        zwVariant.paramKey = paramKey;
        zwVariant.paramOffs = variant_group.paramOffs;
        zwVariant.sizeMask = variant_group.sizeMask;
        zwVariant.sizeOffs = variant_group.sizeOffs;
        zwCmd.variantGroups[variantKey] = zwVariant;
       
      }
      
      /// <summary>
      /// paramNo is the entry's offset from the start of the group; the class, command and group at
      /// variantKey must all exist.
      /// </summary>
      public void AddEncapParam(Byte classKey, Byte cmdKey, Byte variantKey, Byte paramNo,
                           String paramName,
                           ParamType paramType, String paramRecurType)
      {

        CmdParam zWparam = new CmdParam();
        zWparam.paramAttribs = new Hashtable();

        ZWaveClass zwcmdClass = (ZWaveClass)classes.ZwClasses[classKey];
        ZWaveCmd zwCmd = (ZWaveCmd)zwcmdClass.cmd[cmdKey];

        Variant_Group zwVariant = (Variant_Group)zwCmd.variantGroups[variantKey];

        zWparam.paramName = paramName;
        zWparam.paramType = paramType;
        zWparam.paramRecurType = paramRecurType;
        zwVariant.grpParams[paramNo] = zWparam;
      }

      /// <summary>
      /// Only plain parameters are removed; entries of variant groups are not touched.
      /// </summary>
      public void RemoveParam(Byte classKey, Byte cmdKey, Byte paramNo)
      {
        ((ZWaveCmd)((ZWaveClass)classes.ZwClasses[classKey]).cmd[cmdKey]).cmdParams.Remove(paramNo);
      }

      public void AddAttrib(Byte classKey, cmdDes cmdKey,
                    Byte paramKey,
                    Byte index,
                    Object details)
      {
        // Uses cmdKey.Value as the command key.
        AddAttrib(classKey, cmdKey.Value, paramKey, index, details);
      }



      /// <summary>
      /// Stores details at attribute index 'index', replacing any earlier value there; every level
      /// from class to parameter must exist, or the unboxing of a null entry throws.
      /// </summary>
      public void AddAttrib(Byte classKey, Byte cmdKey,
                            Byte paramKey,
                            Byte index,
                            Object details)
      {
        ((CmdParam)(((ZWaveCmd)((ZWaveClass)classes.ZwClasses[classKey]).cmd[cmdKey]).cmdParams[paramKey])).paramAttribs[index] = details;
      }


      /// <summary>
      /// With isBitFlag the attribute slot holds a list: the first call at an index creates the
      /// ArrayList and later calls append to it, which is how the bitflags of one MULTI_ARRAY
      /// selector are gathered. The slot must hold nothing or an ArrayList already.
      /// </summary>
      public void AddAttrib(Byte classKey, Byte cmdKey,
                    Byte paramKey,
                    Byte index,
                    Object details, Boolean isBitFlag)
      {
        if (isBitFlag == true)
        {
          ZWaveClass zwcmdClass = (ZWaveClass)classes.ZwClasses[classKey];
          ZWaveCmd zwCmd = (ZWaveCmd)zwcmdClass.cmd[cmdKey];
          CmdParam zWparam = (CmdParam)zwCmd.cmdParams[paramKey];
          if (zWparam.paramAttribs[index] == null)
          {
            zWparam.paramAttribs[index] = new ArrayList();
            ((ArrayList)zWparam.paramAttribs[index]).Add(details);
          }
          else
            ((ArrayList)zWparam.paramAttribs[index]).Add(details);
        }
        else
          AddAttrib(classKey, cmdKey, paramKey, index, details);
      }


      public void AddEncapAttrib(Byte classKey, cmdDes cmdKey,
                    Byte paramKey,
                    Byte index,
                    Object details, Byte variantKey)
      {
        // Uses cmdKey.Value as the command key.
        AddEncapAttrib(classKey, cmdKey.Value, paramKey, index, details, variantKey);
      }



      /// <summary>
      /// Like AddAttrib, but the parameter is the entry at paramKey of the variant group at
      /// variantKey, which must already exist.
      /// </summary>
      public void AddEncapAttrib(Byte classKey, Byte cmdKey,
                    Byte paramKey,
                    Byte index,
                    Object details, Byte variantKey)
      {
        ((CmdParam)(((Variant_Group)((ZWaveCmd)((ZWaveClass)classes.ZwClasses[classKey]).cmd[cmdKey]).variantGroups[variantKey]).grpParams[paramKey])).paramAttribs[index] = details;
      }

      /// <summary>
      /// Appends to a list at the index of a variant group entry, creating the list on first use,
      /// just as the plain bit-flag overload does.
      /// </summary>
      public void AddEncapAttrib(Byte classKey, Byte cmdKey,
                    Byte paramKey,
                    Byte index,
                    Object details, Boolean isBitFlag, Byte variantKey)
      {
        if (isBitFlag == true)
        {
          ZWaveClass zwcmdClass = (ZWaveClass)classes.ZwClasses[classKey];
          ZWaveCmd zwCmd = (ZWaveCmd)zwcmdClass.cmd[cmdKey];
          Variant_Group zwVariant = (Variant_Group)zwCmd.variantGroups[variantKey];
          CmdParam zWparam = (CmdParam)zwVariant.grpParams[paramKey];
          if (zWparam.paramAttribs[index] == null)
          {
            zWparam.paramAttribs[index] = new ArrayList();
            ((ArrayList)zWparam.paramAttribs[index]).Add(details);
          }
          else
            ((ArrayList)zWparam.paramAttribs[index]).Add(details);
        }
        else
          AddEncapAttrib(classKey, cmdKey, paramKey, index, details, variantKey);
      }


      /// <summary>
      /// Returns the readable class name, or the fixed text "Unknown Class" when the key is not
      /// present.
      /// </summary>
      public String GetClass(Byte cmdClass)
      {
        if (classes.ZwClasses.Contains(cmdClass) == true)
        {
          return ((ZWaveClass)classes.ZwClasses[cmdClass]).cmdClassHelp;
        }

        return "Unknown Class";
      }

      /// <summary>
      /// A missing class gives an empty struct whose cmd is null, which callers can test instead of
      /// catching an exception.
      /// </summary>
      public ZWaveClass _GetClass(Byte cmdClass)
      {
        if (classes.ZwClasses.Contains(cmdClass) == true)
        {
          return ((ZWaveClass)classes.ZwClasses[cmdClass]);
        }
        else
        {
          ZWaveClass notFound = new ZWaveClass();
          notFound.cmd = null;
          notFound.cmdClassHelp = null;
          notFound.cmdClassName = null;
          return notFound;
        }
      }

      /// <summary>
      /// The class must exist, since unboxing a missing entry throws; a missing command gives a
      /// struct with empty texts and null cmdParams (and variantGroups), which GetParam tests for.
      /// </summary>
      public ZWaveCmd _GetCmd(Byte cmdClass, Byte cmd)
      {
        ZWaveClass zwCmdClass = (ZWaveClass)classes.ZwClasses[cmdClass];
        ZWaveCmd notFound = new ZWaveCmd();

        if (zwCmdClass.cmd.Contains(cmd) == true)
          return ((ZWaveCmd)zwCmdClass.cmd[cmd]);
        else
        {
          notFound.CmdHelp = "";
          notFound.cmdName = "";
          notFound.cmdParams = null;
          return notFound;
        }
      }

      /// <summary>
      /// Gives the readable command name, or a fallback text. For a known class without the
      /// command, classes below 32 report the class's own text unless protocol commands were
      /// loaded; otherwise, for example command 0x0A in a class shown as "Basic" gives "Unknown Cmd
      /// 0xA in Basic". For an unknown class below 32 the text is "Z-Wave protocol cmd" unless
      /// protocol commands were loaded; any other unknown class gives, for example for 0x25 and
      /// 0x01, "Unknown CmdClass 0x25, Cmd 0x1".
      /// </summary>
      public String GetCmd(Byte cmdClass, Byte cmd)
      {
        if (classes.ZwClasses.ContainsKey(cmdClass))
        {
          ZWaveClass zwCmdClass = (ZWaveClass)classes.ZwClasses[cmdClass];

          if (zwCmdClass.cmd.Contains(cmd) == true)
            return ((ZWaveCmd)zwCmdClass.cmd[cmd]).CmdHelp;
          else
          {
            if((cmdClass < 32) && (cmdClassesType != ZWaveCmdClsType.ZW_CLASS_PROTOCOL) )
            {
              return zwCmdClass.cmdClassHelp;
            }

            return String.Format(CultureInfo.InvariantCulture, "Unknown Cmd 0x{0:X} in {1}", cmd, zwCmdClass.cmdClassHelp);
          }
        }
        else
        {

          if (cmdClass < 32) 
          {
            if( cmdClassesType == ZWaveCmdClsType.ZW_CLASS_PROTOCOL )
            {
              return String.Format(CultureInfo.InvariantCulture, "Unknown CmdClass 0x{0:X}, Cmd 0x{1:X}", cmdClass, cmd);
            }
            return "Z-Wave protocol cmd";
          }
            
          return(String.Format(CultureInfo.InvariantCulture, "Unknown CmdClass 0x{0:X}, Cmd 0x{1:X}", cmdClass, cmd));
        }
      }

      /// <summary>
      /// The class must exist, because _GetCmd unboxes it; an unknown command gives the longer text
      /// with all three keys, an unknown parameter of a known command "Unknown Parameter".
      /// </summary>
      public String GetParam(Byte classKey, Byte cmdKey, Byte paramKey)
      {
        ZWaveCmd zwCmd = _GetCmd(classKey, cmdKey);

        if (zwCmd.cmdParams != null)
        {
          if (zwCmd.cmdParams.Contains(paramKey) == true)
            return ((CmdParam)zwCmd.cmdParams[paramKey]).paramName;
          else
            return "Unknown Parameter";
        }
        else
        {
          return String.Format(CultureInfo.InvariantCulture, " Unknown Param:{0} to Cmd:{1} in CmdClass:{2} ", paramKey, cmdKey, classKey);
        }
      }

      /// <summary>
      /// Both the class and the command must exist, since the lookup goes through the command's
      /// parameter table; a missing parameter gives a default struct with a null name, type 0 and
      /// no attribute table.
      /// </summary>
      public CmdParam _GetParam(Byte classKey, Byte cmdKey, Byte paramKey)
      {
        ZWaveCmd cmd = _GetCmd(classKey, cmdKey);

        if (cmd.cmdParams.Contains(paramKey))
          return (ZW_cmd_classes.ZWaveCmdClass.CmdParam)cmd.cmdParams[paramKey];

        CmdParam notFound = new CmdParam();

        return notFound;
      }


      private static Boolean HasPayload(Byte[] payload, Int32 offset, Int32 count)
      {
        // Tests whether count bytes starting at offset lie inside the payload; comparing offset
        // with Length − count avoids adding offset and count. For example, with 5 bytes, offset 3
        // and count 2 give 3 <= 3, true, while offset 4 gives false.
        return offset >= 0 && count >= 0 && offset <= payload.Length - count;
      }

      //************************************************************************************************  
      /**
       * Get ArrayList string from command and command payload
       * can be used within for example: RichTextBox objects.
       * Format is:
       * 1: Command name
       * 2-(n+2): name of params instance with value extracted from received payload 
       */
      public ArrayList[] getParams(Byte cmdClass, Byte cmd, Byte[] payload)
      {
        // Decodes a payload against the tables and returns one ArrayList of text lines per decoded
        // parameter, usually "name : value" or a header line followed by detail lines. An unknown
        // class or command gives a single slot with a raw or error line; a plain command with no
        // parameters or a recursive command with an empty payload gives null. paramOffs is the
        // running byte position in the payload, while iter counts passes, which for recursive
        // commands are payload positions.
        ArrayList paramLines = new ArrayList();
        ArrayList[] zwParamArray;

        // An unknown class returns one line holding the raw numbers, the payload as hex bytes.
        if (classes.ZwClasses.ContainsKey(cmdClass) == false)
        {
          paramLines = new ArrayList();
          zwParamArray = new ArrayList[1];
          // For example class 5, command 2 and payload {1, 2, 3} give "Class:5|2|01-02-03", since
          // BitConverter joins the bytes as hex with hyphens.
          paramLines.Add("Class:" + cmdClass + "|" + cmd + "|" + BitConverter.ToString(payload));
          zwParamArray[0] = paramLines;
          return zwParamArray;
        }

        ZWaveClass zwCmdClass = (ZWaveClass)classes.ZwClasses[cmdClass];
        if (zwCmdClass.cmd.ContainsKey(cmd) == false)
        {
          ArrayList errorLine = new ArrayList();
          ArrayList[] zErrorArray = new ArrayList[1];
          errorLine.Add("Command Unknown:" + cmdClass + "|" + cmd);
          zErrorArray[0] = errorLine;
          return zErrorArray;
        }

        Int32 retSize = 0;
        ZWaveCmd zwCmd = (ZWaveCmd)zwCmdClass.cmd[cmd];

        // A plain command makes one pass per plain parameter (group entries are not counted); a
        // recursive command makes one pass per payload byte and reads most values at
        // payload[iter].
        if(zwCmd.cmdRecursive==false)
          retSize = zwCmd.cmdParams.Count;
        else
          retSize = payload.Length;

        // passeparamLen is the length of the returned array and correction the shift applied to
        // iter when storing a slot; both fall when a nested command eats several payload bytes in
        // one pass, so the later slots follow on without gaps.
        Int32 passeparamLen = retSize;
        Int32 correction = 0;

        if (retSize != 0)
        {
          Int32 paramOffs = 0;
          ArrayList[] retArray = new ArrayList[retSize];


          // The same list is cleared each pass; the store at the end of the loop copies it, so
          // clearing does not touch earlier slots.
          ArrayList paramLine = new ArrayList();

          // Set by an "amount" parameter, and only shown in its line.
          Int32 n_nop = 0;
          // Index of the current variant group in zwCmd.variantGroups, starting at 0.
          Byte variantGroup = 0;
          // Pass number at which the current group repetition began; a group entry's key is iter
          // minus this base.
          Int32 variant_group_param_base = 0;
          // Once a group has started this stays true for the remaining passes, so every later
          // parameter is resolved through the group logic below.
          Boolean variantGroupFlag = false;
          // Repetitions of the current group still to decode, taken from the payload when the
          // group starts.
          int param_size = 0;
          // Set to the class name when a "cmdclass" byte names a known class; the "cmd" case
          // compares against it to see that such a class was found.
          String encapsulatedParamName="";

          // These hold the class and command bytes of a nested command, passed on to the recursive
          // getParams call made by a VARIANT parameter.
          Byte encap_cmdClass = 0;
          Byte encap_cmd = 0;

          // Starts as the outer class and is replaced when a "cmdclass" byte names a known class.
          ZWaveClass encap_zwCmdClass = (ZWaveClass)classes.ZwClasses[cmdClass];
          ZWaveCmd encap_zwCmd = new ZWaveCmd();

          for ( Int32 iter = 0 ; iter < retSize ; iter++)
          {
            StringBuilder paramInstance = new StringBuilder();  //used to merge name:value pairs (eg. "transmit option: 0x05")
            StringBuilder encapInstance = new StringBuilder();  //used to merge encapsulated name:value pars (eg. "transmit option: 0x05")
            CmdParam param = new CmdParam();
            Variant_Group variant_group = new Variant_Group();

            paramLine.Clear();

            //If Variant_group exists and its param number corresponds to the one being iterated
            if (zwCmd.variantGroups.Contains(variantGroup) &&
                ((Variant_Group)zwCmd.variantGroups[variantGroup]).paramKey == iter)
            {
              variant_group_param_base = iter;
              // Entering the group: the repeat count comes from the payload byte the group names,
              // or 0 when that byte lies past the end, and the first entry is relative key 0.
              variant_group = (Variant_Group)zwCmd.variantGroups[variantGroup];
              param_size = (variant_group.paramOffs < payload.Length) ? (payload[variant_group.paramOffs] & variant_group.sizeMask) >> variant_group.sizeOffs : 0;
              variantGroupFlag = true;
              param = (CmdParam)variant_group.grpParams[(Byte)(iter - variant_group_param_base)];
            }
            else if (variantGroupFlag == true)
            {
              variant_group = (Variant_Group)zwCmd.variantGroups[variantGroup];

              //check if we want to leave variant group
              Int32 groupLen = (variant_group_param_base < payload.Length) ? payload[variant_group_param_base] : -1;
              if ((((Variant_Group)zwCmd.variantGroups[variantGroup]).grpParams.Contains((Byte)(iter - variant_group_param_base)) == false &&
                    (groupLen < (iter - variant_group_param_base))) ||
                   groupLen < (iter - variant_group_param_base))
              {

                if (param_size>1)
                {
                  // Another repetition remains, so this pass becomes the new base and decodes
                  // relative key 0 of the same group.
                  variant_group_param_base = iter;
                  param_size-=1;
                  variant_group = (Variant_Group)zwCmd.variantGroups[variantGroup];
                  param = (CmdParam)variant_group.grpParams[(Byte)(iter - variant_group_param_base)];
                }
                else
                {
                  // After the last repetition, a plain parameter is looked up by the relative
                  // index iter − base rather than by iter.
                  if (zwCmd.cmdParams.Contains((Byte)(iter - variant_group_param_base)))
                  {
                    param = (CmdParam)zwCmd.cmdParams[(Byte)(iter - variant_group_param_base)];
                  }
                  else
                  {
                    // If the next variant group holds this relative key, the group index moves on
                    // and this parameter is decoded from that group.
                    if (zwCmd.variantGroups.Contains((Byte)(variantGroup + 1)))
                    {
                      if (((Variant_Group)zwCmd.variantGroups[(Byte)(variantGroup + 1)]).grpParams.Contains((Byte)(iter - variant_group_param_base)))
                      {
                        variantGroup++;
                        variant_group = (Variant_Group)zwCmd.variantGroups[variantGroup];
                        param = (CmdParam)variant_group.grpParams[(Byte)(iter - variant_group_param_base)];
                      }
                    }
                    else
                    {
                      // Shrinking retSize here ends the loop after this pass, and the result ends
                      // with the last decoded parameter.
                      retSize = iter;
                      passeparamLen = iter + correction;
                    }
                  }
                }

              }
              else
              {
                  // The relative index is clamped to the last key: with three entries, relative
                  // index 5 reads key 2.
                  param = (CmdParam)variant_group.grpParams[(Byte)(iter - variant_group_param_base > variant_group.grpParams.Count - 1 ? variant_group.grpParams.Count - 1 : iter - variant_group_param_base)];
              }
            }
            else
            {
              
              // Plain parameters are found by pass number, so their keys must run 0 to Count − 1;
              // a missing key returns null, and unboxing it throws.
              param = (CmdParam)zwCmd.cmdParams[(Byte)iter];
            }

            // Each case adds lines for the parameter and moves paramOffs on by the bytes it uses;
            // a type with no case (such as the default type 0) leaves the slot empty.
            switch (param.paramType)
            {
            case ParamType.BYTE:  //BYTE type
              {
                //Legacy part - "Recursive is used for handling encapsulated commands..."
                paramInstance = new StringBuilder(param.paramName);

                //Checking current param for valueattrib
                // - handle with enum_array when recursive parsing
                ValueAttrib valueattrib = new ValueAttrib();

                // In recursive mode the byte is read at payload[iter], not at paramOffs, and its
                // meaning comes from paramRecurType; a value other than the four below leaves an
                // empty line.
                if (zwCmd.cmdRecursive == true)
                {
                  //initialize pointer used for evaluating Recursive tags
                  switch (param.paramRecurType)
                  {
    
                  //length
                  //Extract length parameter meaning how many bytes to parse ahead...
                  case "length":
                    int length;
                    length = payload[iter];
                    encapInstance.Append(param.paramName + ": " + length.ToString());
                    break;
                  
                  //cmdclass
                  //Extract recursive command class instruction
                  case "cmdclass":
                    // An unknown class byte is only reported; encap_zwCmdClass and
                    // encapsulatedParamName keep their earlier values.
                    encap_cmdClass = payload[iter];

                    if (classes.ZwClasses.ContainsKey(encap_cmdClass) == false)
                    {
                      encapInstance.Append(param.paramName + ": unknown (" + encap_cmdClass + ")");
                    }
                    else
                    {
                      encap_zwCmdClass = (ZWaveClass)classes.ZwClasses[encap_cmdClass];
                      encapInstance.Append(param.paramName + ": " + encap_zwCmdClass.cmdClassName);
                      encapsulatedParamName = encap_zwCmdClass.cmdClassName;
                    }
                    break;
                  
                  //cmd
                  //Extract recursive command instruction
                  case "cmd":
                    encap_cmd = payload[iter];
                    
                    // The names match after a known "cmdclass" byte set both; otherwise an error
                    // text is added and the command byte is kept only for the nested decoding.
                    if (encap_zwCmdClass.cmdClassName == encapsulatedParamName)
                    {
                      if (encap_zwCmdClass.cmd.ContainsKey(encap_cmd) == false)
                      {
                          encapInstance.Append(param.paramName + ": unknown (" + encap_cmd + ")");
                      }
                      else
                      {
                        encap_zwCmd = (ZWaveCmd)encap_zwCmdClass.cmd[encap_cmd];
                        encapInstance.Append(param.paramName + ": " + encap_zwCmd.cmdName.ToString());
                      }
                    }
                    else
                    {
                      encapInstance.Append("Error: No recurring class found");
                    }
                    break;
                  
                    //amount
                    //Extract command2 instance
                    case "amount":
                      n_nop = payload[iter];
                      encapInstance.Append(param.paramName + ": " + n_nop.ToString());

                      break;
                  }
                }
                else
                {
                  if (param.paramAttribs.Count > 0) //If there's attributes : it means it is not a NOP
                    valueattrib = (ValueAttrib)param.paramAttribs[(Byte)0];
                  else
                    valueattrib.showHex = true;

                  // With defines, the byte is compared with each BitFlag at keys 1 up to Count − 1
                  // and the first exact match gives the name; for example 0xFF with a flag {"On",
                  // 0xFF} gives "Level : On". Without a match, the value is shown as in the plain
                  // case.
                  if (valueattrib.hasDefines == true)
                  {
                    Boolean found = false;
                    if (paramOffs >= payload.Length)
                    {
                      paramInstance.Append(" : ");
                      paramInstance.Append(" Missing Value");
                    }
                    else
                    {
                      for (Int32 x = 1; x < param.paramAttribs.Count; x++)
                      {
                        BitFlag bitFlag = (BitFlag)param.paramAttribs[(Byte)x];
                        if (bitFlag.flagMask == payload[paramOffs])
                        {
                          found = true;
                          paramInstance.Append(" : ");
                          paramInstance.Append(bitFlag.flagName);
                          break;
                        }
                      }
                      if (found == false)
                      {
                        paramInstance.Append(" : ");
                        if (valueattrib.showHex == true)
                        {
                          paramInstance.Append("0x");
                          // "X2" gives at least two hex digits, so 10 is shown as "0x0A".
                          paramInstance.Append(payload[paramOffs].ToString("X2").PadLeft(2, '0'));
                        }
                        else
                          paramInstance.Append((payload[paramOffs]).ToString());
                      }
                    }
                  }

                  else if (payload.Length > paramOffs)
                  {
                    paramInstance.Append(" : ");
                    if (valueattrib.showHex == true)
                    {
                      paramInstance.Append("0x");
                      paramInstance.Append(payload[paramOffs].ToString("X2").PadLeft(2, '0'));
                    }
                    else
                      paramInstance.Append((payload[paramOffs]).ToString());
                  }
                  else
                  {
                    paramInstance.Append(" Invalid paramOffs = ");
                    paramInstance.Append(paramOffs);
                  } 

                }//endif zwcmd.cmdRecursive

              }

              // Recursive commands show the encapsulation text, the others the value text;
              // paramOffs moves on by one in both modes.
              paramLine.Add(zwCmd.cmdRecursive ? encapInstance.ToString() : paramInstance.ToString());
              paramOffs++;

              break;

            case ParamType.WORD:
              {
                paramInstance = new StringBuilder(param.paramName);

                // A short payload still moves paramOffs on by 2, so the parameters after it are
                // read from the positions they would have had.
                if (!HasPayload(payload, paramOffs, 2))
                {
                  paramInstance.Append(" : Invalid");
                  paramLine.Add(paramInstance.ToString());
                  paramOffs += 2;
                  break;
                }

                UInt16 value = 0;

                // The first byte is the high byte: {0x01, 0x2C} gives 0x012C = 300, shown as
                // "0x012C" or "300".
                value = payload[paramOffs++];
                value <<= 8;
                value |= payload[paramOffs++];

                // A WORD needs a ValueAttrib at index 0, which SearchAttrib stores there.
                ValueAttrib valueattrib = (ValueAttrib)param.paramAttribs[(Byte)0];

                if (valueattrib.showHex == true)
                {
                  paramInstance.Append(" : ");
                  paramInstance.Append("0x");
                  paramInstance.Append(value.ToString("X2").PadLeft(4, '0'));
                }
                else
                {
                  paramInstance.Append(" : ");
                  paramInstance.Append(value);
                }
                paramLine.Add(paramInstance.ToString());
              }
              break;


            case ParamType.DWORD:
              {
                paramInstance = new StringBuilder(param.paramName);

                if (!HasPayload(payload, paramOffs, 4))
                {
                  paramInstance.Append(" : Invalid");
                  paramLine.Add(paramInstance.ToString());
                  paramOffs += 4;
                  break;
                }

                UInt64 value = 0;

                // Four bytes, high byte first: {0x00, 0x00, 0x01, 0x00} gives 256, shown as
                // "0x00000100" or "256".
                value = payload[paramOffs++];
                value <<= 8;
                value |= payload[paramOffs++];
                value <<= 8;
                value |= payload[paramOffs++];
                value <<= 8;
                value |= payload[paramOffs++];

                ValueAttrib valueattrib = (ValueAttrib)param.paramAttribs[(Byte)0];

                paramInstance.Append(" : ");

                if (valueattrib.showHex == true)
                {
                  paramInstance.Append("0x");
                  paramInstance.Append(value.ToString("X2").PadLeft(8, '0'));
                }
                else
                  paramInstance.Append(value);

                paramLine.Add(paramInstance.ToString());
              }
              break;
            case ParamType.BIT_24:
              {
                paramInstance = new StringBuilder(param.paramName);

                if (!HasPayload(payload, paramOffs, 3))
                {
                  paramInstance.Append(" : Invalid");
                  paramLine.Add(paramInstance.ToString());
                  paramOffs += 3;
                  break;
                }

                UInt64 value = 0;

                // Three bytes, high byte first: {0x01, 0x00, 0x00} gives 65536, shown as
                // "0x010000" or "65536".
                value = payload[paramOffs++];
                value <<= 8;
                value |= payload[paramOffs++];
                value <<= 8;
                value |= payload[paramOffs++];

                ValueAttrib valueattrib = (ValueAttrib)param.paramAttribs[(Byte)0];

                paramInstance.Append(" : ");

                if (valueattrib.showHex == true)
                {
                  paramInstance.Append("0x");
                  paramInstance.Append(value.ToString("X2").PadLeft(6, '0'));
                }
                else
                  paramInstance.Append(value);

                paramLine.Add(paramInstance.ToString());
              }
              break;
            case ParamType.BITMASK:   /* BITMASK Type */
              {
                // A BITMASK gives a header line, then one line per non-zero byte listing the
                // numbers of its set bits.
                paramLine.Add(param.paramName + " :");

                if (payload.Length == 0)
                {
                  // An empty payload only adds "Invalid" and leaves paramOffs unchanged.
                  paramInstance = new StringBuilder("Invalid");
                  paramLine.Add(paramInstance.ToString());
                }
                else
                {
                  ParamDescLoc paramDescLoc = (ParamDescLoc)param.paramAttribs[(Byte)0];
                  Int32 paramNoOffs = 0;

                  // An optional Int32 at index 1 shifts the numbering; the increment makes bit 0
                  // of the first byte number 1 by default.
                  if (param.paramAttribs.Contains((Byte)1))
                    paramNoOffs = (Int32)param.paramAttribs[(Byte)1];
                  paramNoOffs++;


                  Int32 size = 0;
                  // With paramDesc 0xFF the size is the byte at paramStart (0 if past the end),
                  // or, when paramStart is also 0xFF, every byte left from paramOffs.
                  if (paramDescLoc.paramDesc == (Byte)0xFF)
                  {
                    if (paramDescLoc.paramStart != 0xFF)
                      size = (paramDescLoc.paramStart < payload.Length) ? payload[paramDescLoc.paramStart] : 0;
                    else
                      size = payload.Length - paramOffs;
                  }
                  else
                  {
                    // Otherwise the size comes from a BitField of another parameter of the
                    // command, applied to the byte at paramStart; it stays 0 when paramStart is
                    // past the end.
                    BitField bitField = (BitField)((CmdParam)zwCmd.cmdParams[paramDescLoc.param]).paramAttribs[paramDescLoc.paramDesc];
                    if (paramDescLoc.paramStart < payload.Length)
                      size = (bitField.fieldMask & payload[paramDescLoc.paramStart]) >> bitField.shifter;
                  }
                  for (Int32 n = 0; n < size; n++)
                  {
                    // Bytes past the end of the payload each add an "Invalid" line, while zero
                    // bytes add no line.
                    if (payload.Length <= paramOffs + n)
                    {
                      paramInstance = new StringBuilder("Invalid");
                      paramLine.Add(paramInstance.ToString());
                    }
                    else
                    {
                      Byte nibbles = payload[paramOffs + n];

                      if (nibbles != 0)
                      {
                        paramInstance = new StringBuilder("0x");
                        paramInstance.Append(nibbles.ToString("X2"));
                        paramInstance.Append(" = [");

                        Byte mask = 0x01;
                        for (Int32 z = 0; z < 8; z++)
                        {
                          if ((mask & nibbles) != 0)
                          {
                            // Bit z of byte n gets number n × 8 + z + paramNoOffs: with the
                            // default offset 1, byte 0x05 at n = 0 gives "0x05 = [1,3]" and 0x80
                            // at n = 1 gives "0x80 = [16]".
                            Byte num = (Byte)((n * 8) + z + paramNoOffs);
                            if (paramInstance.ToString().EndsWith("[") == false)
                              paramInstance.Append(',');
                            paramInstance.Append(num);
                          }
                          mask <<= 1;
                        }
                        paramInstance.Append(']');
                        paramLine.Add(paramInstance.ToString());
                      }
                    }
                  }
                  // The whole size is skipped, including bytes that had no set bits.
                  paramOffs += (Byte)(size);
                }
                break;
              }

            case ParamType.CONST:
              {
                paramInstance = new StringBuilder(param.paramName);
                paramInstance.Append(" : ");

                // A missing byte gives "Invalid" and still moves paramOffs on by one.
                if (paramOffs >= payload.Length)
                {
                  paramInstance.Append("Invalid");
                  paramLine.Add(paramInstance.ToString());
                  paramOffs++;
                  break;
                }

                Boolean found = false;
                Byte constVal = payload[paramOffs++];
                // Every attribute is tried as a BitFlag from key 0 upward; the first whose
                // flagMask equals the byte gives the name, for example 0x02 with a flag {"Set",
                // 0x02} gives "Mode : Set", otherwise the byte is shown as "0x02".
                for (Int32 x = 0; x < param.paramAttribs.Count; x++)
                {
                  BitFlag bitFlag = (BitFlag)param.paramAttribs[(Byte)x];
                  if (bitFlag.flagMask == constVal)
                  {
                    found = true;
                    paramInstance.Append(bitFlag.flagName);
                    break;
                  }
                }
                if (found == false)
                {
                  paramInstance.Append("0x");
                  paramInstance.Append(constVal.ToString("X2").PadLeft(2, '0'));
                }
                paramLine.Add(paramInstance.ToString());
                break;
              }



            case ParamType.ARRAY: /* ARRAY Type */
              {
                paramInstance = new StringBuilder(param.paramName);
                paramInstance.Append(" : ");

                // An ARRAY needs its ArrayAttrib at index 0.
                ArrayAttrib array_attrib = (ArrayAttrib)param.paramAttribs[(Byte)0];
                Int32 len = array_attrib.len;

                // 0xFF marks a variable length, taken from the ArrayLen at index 1 when present (0
                // if its offset is past the end), otherwise from all bytes left.
                if (len == 0xFF)
                {
                  if (param.paramAttribs.Contains((Byte)1))
                  {
                    ArrayLen array_len = (ArrayLen)param.paramAttribs[(Byte)1];
                    len = (array_len.paramOffes < payload.Length) ? (payload[array_len.paramOffes] & array_len.lenMask) >> array_len.lenOffs : 0;
                  }
                  else
                  {
                    len = payload.Length - paramOffs;
                  }
                }

                // The length never runs past the payload: with 6 bytes, paramOffs 2 and len 10,
                // len becomes 4, and it becomes 0 once paramOffs has passed the end.
                if (len > payload.Length - paramOffs)
                  len = Math.Max(0, payload.Length - paramOffs);

                if (array_attrib.isAscii == true)
                {
                  // Each byte becomes the character with that code; the other branch lists decimal
                  // values such as "[1,2,3]".
                  for (Int32 cnt = 0; cnt < len; cnt++)
                    paramInstance.Append(Char.ToString((char)payload[paramOffs + cnt]));
                }
                else
                {
                  paramInstance.Append('[');
                  for (Int32 cnt = 0; cnt < len; cnt++)
                  {
                    paramInstance.Append(payload[paramOffs + cnt]);
                    if (cnt != len - 1)
                      paramInstance.Append(',');
                  }
                  paramInstance.Append(']');
                }
                paramOffs += (Byte)len;
                paramLine.Add(paramInstance.ToString());
              }
              break;

            case ParamType.ENUM: /* ENUM Type */
              {
                paramInstance = new StringBuilder(param.paramName);
                paramInstance.Append(" : ");
                if (paramOffs >= payload.Length)
                {
                  paramInstance.Append("Invalid");
                }
                else if (param.paramAttribs.Contains(payload[paramOffs]))
                {
                  paramInstance.Append(param.paramAttribs[payload[paramOffs]]);
                  paramInstance.Append(" = ");
                  paramInstance.Append(payload[paramOffs]);
                }
                else
                {
                  paramInstance.Append("Unknown value = ");
                  paramInstance.Append("0x");
                  paramInstance.Append(payload[paramOffs].ToString("X2").PadLeft(2, '0'));
                }
                // paramOffs moves on by one in every branch, including "Invalid".
                paramOffs++;
                paramLine.Add(paramInstance.ToString());
              }
              break;

            case ParamType.ENUM_ARRAY: /* ENUM ARRAY Type */
              {
                paramLine.Add(param.paramName + " : ");

                // The 65535 test always passes, so an ENUM_ARRAY always takes every byte left from
                // paramOffs, one line per byte.
                Int32 len = 65535;

                if (len == 65535)
                  len = payload.Length - paramOffs;

                for (Int32 n = 0; n < len; n++)
                {
                  paramInstance = new StringBuilder();
                  Byte nibbles = payload[paramOffs + n];
                  // Names are kept at value + 1; 0xFF is left out because (Byte)(0xFF + 1) wraps
                  // to key 0. For example byte 2 with a name "Low" at key 3 gives "Low = 2", and
                  // an unnamed byte gives "0x02".
                  if (nibbles != 0xFF && param.paramAttribs.Contains((Byte)(nibbles + 1)))
                  {
                    paramInstance.Append(param.paramAttribs[(Byte)(nibbles + 1)]);
                    paramInstance.Append(" = ");
                    paramInstance.Append(nibbles);
                  }
                  else
                  {
                    paramInstance.Append("0x");
                    paramInstance.Append(nibbles.ToString("X2").PadLeft(2, '0'));
                  }
                  paramLine.Add(paramInstance.ToString());

                }
                paramOffs += (Byte)(len);
              }
              break;

            case ParamType.MULTI_ARRAY: /* MULTI_ARRAY Type */
              {
                ParamDescLoc paramDescLoc = (ParamDescLoc)param.paramAttribs[(Byte)0];
                paramInstance = new StringBuilder();

                // A missing value byte or selector byte gives "Invalid" and moves paramOffs on by
                // one.
                if (paramOffs >= payload.Length || paramDescLoc.paramStart >= payload.Length)
                {
                  paramOffs++;
                  paramLine.Add(param.paramName + " : Invalid");
                  break;
                }

                Byte paramVaule = payload[paramOffs];
                Byte type;

                // The selector type is the byte at paramStart itself, or a BitField of another
                // parameter of the command applied to that byte.
                if (paramDescLoc.paramDesc == (Byte)0xFF)
                {
                  type = payload[paramDescLoc.paramStart];
                }
                else
                {
                  BitField bitField = (BitField)((CmdParam)zwCmd.cmdParams[paramDescLoc.param]).paramAttribs[paramDescLoc.paramDesc];
                  type = (Byte)((bitField.fieldMask & payload[paramDescLoc.paramStart]) >> bitField.shifter);
                }

                // type is a Byte, so only 255 reaches this branch; handling it here also keeps
                // type + 1 from wrapping to key 0.
                if (type >= 255)
                {
                  paramInstance = new StringBuilder("SPECIFIC_TYPE_NOT_USED");
                }
                else
                {
                  Boolean entryFound = false;

                  // The names for selector type t sit in the list at key t + 1: for type 2, value
                  // 0x01 is looked up in the list at key 3 and gives, for example, "Kind : Sensor
                  // = 0x01".
                  if (param.paramAttribs.Contains((Byte)(type + 1)))
                  {
                    ArrayList entriesArray = (ArrayList)param.paramAttribs[(Byte)(type + 1)];
                    foreach (BitFlag bitFlag in entriesArray)
                    {
                      if (bitFlag.flagMask == paramVaule)
                      {
                        entryFound = true;
                        paramInstance = new StringBuilder(bitFlag.flagName);
                        paramInstance.Append(" = ");
                        paramInstance.Append("0x");
                        paramInstance.Append(paramVaule.ToString("X2").PadLeft(2, '0'));
                        break;
                      }
                    }
                  }
                  if (entryFound == false)
                  {
                    paramInstance = new StringBuilder("0x");
                    paramInstance.Append(paramVaule.ToString("X2").PadLeft(2, '0'));
                  }
                }
                paramOffs++;
                paramLine.Add(param.paramName + " : " + paramInstance);
              }
              break;

            case ParamType.STRUCT_BYTE: /* STRUCT_BYTE Type */
              {
                // A default param (type 0) never reaches here, so the name is normally set; the
                // header is followed by one line per attribute.
                if (param.paramName != null)
                    paramLine.Add(param.paramName + " : ");
                Int32 length = param.paramAttribs.Count;

                // A missing byte adds "Invalid" and leaves paramOffs unchanged.
                if (paramOffs + 1 > payload.Length)
                {
                  paramInstance = new StringBuilder("Invalid");
                  paramLine.Add(paramInstance.ToString());
                }
                else
                {
                  Byte value = payload[paramOffs++];
                  paramInstance = new StringBuilder();

                  // Attributes are read at keys 0 up to Count − 1, so the keys must run from 0
                  // without gaps, each key giving one line.
                  for (Byte n = 0; n < length; n++)
                  {

                    Type paramtype = param.paramAttribs[n].GetType();

                    if (paramtype == typeof(BitFlag))
                    {
                      BitFlag bitFlag = (BitFlag)param.paramAttribs[n];

                      paramInstance = new StringBuilder(bitFlag.flagName);
                      // A flag is TRUE when any of its mask bits is set: mask 0x80 with byte 0x81
                      // gives "Flag : TRUE".
                      if ((value & bitFlag.flagMask) != 0)
                      {
                        paramInstance.Append(" : TRUE");
                      }
                      else
                      {
                        paramInstance.Append(" : FALSE");
                      }
                    }
                    else if (paramtype == typeof(BitField))
                    {
                      BitField bitField = (BitField)param.paramAttribs[n];

                      paramInstance = new StringBuilder(bitField.fieldName);
                      paramInstance.Append(" = ");
                      paramInstance.Append((value & bitField.fieldMask) >> bitField.shifter);
                    }
                    else if (paramtype == typeof(FieldEnum))
                    {
                      FieldEnum field = (FieldEnum)param.paramAttribs[n];

                      paramInstance = new StringBuilder(field.fieldName);

                      // For example fieldMask 0x60, shifter 5 and byte 0x40 give 2, so the name at
                      // fieldEnum[2] is shown; a value beyond the list or without a name is shown
                      // in hex.
                      Byte fieldVal = (Byte)((value & field.fieldMask) >> field.shifter);

                      if (fieldVal < field.fieldEnum.Count && field.fieldEnum[fieldVal] != null)
                      {
                        paramInstance.Append(" : ");
                        paramInstance.Append(field.fieldEnum[fieldVal]);
                      }
                      else
                      {
                        paramInstance.Append("0x");
                        paramInstance.Append(fieldVal.ToString("X2").PadLeft(2, '0'));
                      }
                    }
                    else if (paramtype == typeof(MultiArryField))
                    {
                      Boolean entryFound = false;
                      MultiArryField m_arrayField = (MultiArryField)param.paramAttribs[n];

                      paramInstance.Append(m_arrayField.fieldName);
                      paramInstance.Append(' ');

                      // The selector comes from another payload byte, payload[paramOffs] masked
                      // and shifted, and picks the list of names; the field value from the struct
                      // byte is then matched against the flag masks in that list, with hex as the
                      // fallback.
                      Byte maskedValeu = 0;
                      if (m_arrayField.paramOffs < payload.Length)
                        maskedValeu = (Byte)((payload[m_arrayField.paramOffs] & m_arrayField.valueMask) >> m_arrayField.valueOffs);
                      Byte fieldVal = (Byte)((value & m_arrayField.fieldMask) >> m_arrayField.shifter);
                      if (m_arrayField.paramOffs < payload.Length && maskedValeu < m_arrayField.fieldEnum.Count)
                      {
                        ArrayList entriesArray = (ArrayList)m_arrayField.fieldEnum[maskedValeu];

                        foreach (BitFlag bitFlag in entriesArray)
                        {
                          if (bitFlag.flagMask == fieldVal)
                          {
                            entryFound = true;
                            paramInstance.Append(bitFlag.flagName);
                            paramInstance.Append(" = ");
                            paramInstance.Append("0x");
                            paramInstance.Append(fieldVal.ToString("X2").PadLeft(2, '0'));
                            break;
                          }
                        }
                      }
                      if (entryFound == false)
                      {
                        paramInstance.Append("0x");
                        paramInstance.Append(fieldVal.ToString("X2").PadLeft(2, '0'));
                      }
                    }
                    if (paramInstance != null)
                      paramLine.Add(paramInstance.ToString());
                  }
                }
              }
              break;

            case ParamType.VARIANT: /* VARIANTGROUP Type */
              {
                paramLine.Add(param.paramName + " : ");

                // A VARIANT needs its Variant at index 0, which SearchAttrib always stores there.
                Variant variant = (Variant)param.paramAttribs[(Byte)0];
                UInt64 value = 0;

                // The size byte is found relative to the group start, so a variant inside a
                // repeated group reads the size of its own repetition.
                Int32 sizeIndex = (Byte)(variant.paramOffs + (Byte)variant_group_param_base);
                if (sizeIndex >= payload.Length)
                {
                  paramLine.Add("Invalid");
                  break;
                }

                byte variant_size = (byte)((payload[sizeIndex] & variant.sizeMask) >> variant.sizeOffs);

                if (zwCmd.cmdRecursive == true)
                {
                  // Recursive commands take two less than the stated size as the nested payload
                  // length; a stated size below 2 wraps round, as a byte, to 254 or 255.
                  variant_size -= 2;

                  // The nested bytes are counted from payload[iter], since in recursive mode the
                  // pass number is the payload position.
                  if (variant_size > 0 && iter + variant_size > payload.Length)
                  {
                    paramLine.Add("Invalid");
                  }
                  else if (variant_size > 0)
                  {
                    byte[] encapsulatedPayload = new byte[variant_size];
                    
                    
                    // copy encapsulated command into payload array
                    for (int i = 0; i < variant_size; i++)
                    {
                      encapsulatedPayload[i] = (byte)payload[iter + i];
                    }
                    // The extra bytes are skipped in one pass: for example at iter 4 with a nested
                    // length 3, iter becomes 6 (the loop then moves to 7), and passeparamLen and
                    // correction both fall by 2, so this slot is stored at 6 − 2 = 4 and the next
                    // pass at 7 − 2 = 5.
                    iter += variant_size - 1;
                    passeparamLen -= variant_size - 1;
                    correction -= variant_size - 1;


                    // The nested command is decoded recursively with the class and command bytes
                    // captured by the earlier cmdclass and cmd parameters. Only the first line of
                    // each nested slot is kept; a command without parameters adds none.
                    foreach (ArrayList ret in getParams(encap_cmdClass, encap_cmd, encapsulatedPayload) ?? new ArrayList[0])
                    {
                      if (ret != null && ret.Count > 0)
                        paramLine.Add(ret[0].ToString());
                    }                    
                  }
                  else
                  {
                    paramLine.Add("No Command Data");
                  }
                }
                else if (paramOffs + variant_size > payload.Length)
                {
                  paramOffs += variant_size;
                  paramLine.Add("Invalid");
                }
                else
                {
                  // The bytes are read high byte first, so {0xFF, 0x38} gives 65336, which the
                  // signed view shows as −200.
                  for (Int32 n = 0; n < variant_size; n++)
                  {
                    value <<= 8;
                    value |= payload[paramOffs + n];
                  }
                  // The signed view extends the value's top bit, so a one-byte 0xFF shows as -1;
                  // in hex the bytes themselves are shown.
                  Int32 shift = (variant_size > 0 && variant_size < 8) ? 64 - 8 * variant_size : 0;
                  Int64 signed = ((Int64)(value << shift)) >> shift;
                  if (variant.signed == true)
                  {
                    paramInstance = new StringBuilder("Value = ");
                    if (variant.showHex == true)
                    {
                      paramInstance.Append("0x");
                      // The hex text is padded to as many digits as the size in bytes, so a 2-byte
                      // value 5 is shown as "0x05".
                      paramInstance.Append(value.ToString("X2").PadLeft(variant_size, '0'));
                    }
                    else
                      paramInstance.Append(signed.ToString());
                  }
                  else
                  {
                    paramInstance = new StringBuilder("Value = ");
                    if (variant.showHex == true)
                    {
                      paramInstance.Append("0x");
                      paramInstance.Append(value.ToString("X2").PadLeft(variant_size, '0'));
                    }
                    else
                      paramInstance.Append(value.ToString());
                  }
                  paramOffs += variant_size;
                  paramLine.Add(paramInstance.ToString());
                }
              }
              break;

            }//switch

            // A copy of this pass's lines is stored, shifted by correction so that slots stay
            // contiguous after nested commands.
            retArray[iter + correction] = new ArrayList(paramLine);
          }//for

          // The result keeps only the first passeparamLen slots, which drops the slots left unused
          // after nested bytes were skipped or the loop stopped early.
          ArrayList[] retVal = new ArrayList[passeparamLen];

          for (Int32 i = 0; i < passeparamLen; i++)
            retVal[i] = retArray[i];

          return retVal;

        }//if
        else
          return null;
      }//function
    }
  }
}
