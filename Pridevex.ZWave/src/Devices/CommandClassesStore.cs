/*
 * Keeps a lasting record of which command classes each node supports. A table of EEP_MAX_CLASSES
 * one-byte slots at EEPROM_START holds class ids, and zero marks a free slot. Right after the
 * table, each slot owns a 29-byte node bitmask. Reads and writes go to the controller's memory, or
 * through the Get/PutExternalStorageBuffer events when external storage is chosen at construction.
 * Load fills the in-memory table and masks from storage. Store, IsSupported and CmdClasses then
 * work on those copies, and Store writes each change straight back.
 */
using System;
using Pridevex.ZWave.Events;
using NodeBitmask = Pridevex.ZWave.Communication.ApplicationLayer.NodeBitmask;

namespace Pridevex.ZWave.Devices
{
	public class CommandClassesStore
	{
		/// <summary>
		/// 29 bytes give 232 node bits, and node n lives in byte (n-1)&gt;&gt;3 of a mask.
		/// </summary>
		const byte EEP_BITMASK_LENGTH = 29;
		IController mController;
		uint EEPROM_START;
		uint EEP_MAX_CLASSES;
		uint EEP_CLASS_START;
		byte[] storedClasses;

		/// <summary>
		/// One mask per table slot, at the same index as its class in storedClasses; null until
		/// Load runs.
		/// </summary>
		NodeBitmask[] nodeMasks;

		public event GetExternalStorageBufferEventHandler GetExternalStorageBuffer;
		public event PutExternalStorageBufferEventHandler PutExternalStorageBuffer;

		/// <summary>
		/// Must run before Store, CmdClasses or IsSupported, since the node masks are only created here.
		/// </summary>
		public void Load()
		{
			nodeMasks = new NodeBitmask[EEP_MAX_CLASSES];
			for (int i = 0; i < nodeMasks.Length; i ++)
			{
				nodeMasks[i] = new NodeBitmask(EEP_BITMASK_LENGTH);
			}
			GetStoredClassTable();
			for (byte i = 0; i < storedClasses.Length ; i++)
			{
				if (storedClasses[i] != 0)
					GetStoredMask(i);
			}
		}
		CommandClassesStore()
		{
		}
		public CommandClassesStore(IController controller,bool useExternalStorage, uint eepromStart, uint MaskMaxCount)
		{
			this.EEPROM_START = eepromStart;
			this.EEP_MAX_CLASSES = MaskMaxCount;
			// The masks start right after the class table. With eepromStart 100 and 10 slots, slot
			// 0's mask is at 110 and slot 2's mask is at 110 + 2*29 = 168.
			this.EEP_CLASS_START = EEPROM_START + EEP_MAX_CLASSES;
			// This array starts all-zero, so until Load every slot reads as free.
			storedClasses = new byte[EEP_MAX_CLASSES];
			mController = controller;
			mUsingExternalStorage = useExternalStorage;
		}

		public bool Store(byte nodeId, byte cmdClass)
		{
			uint i = 0;
			uint emptyIndex = EEP_MAX_CLASSES;
		
			// One pass looks for the class and also notes the first free slot. If no match is
			// found, i ends equal to EEP_MAX_CLASSES, which sends control to the new-class branch.
			// For example, with table [0x20, 0, 0x25], storing 0x25 breaks at i=2 and sets the
			// node's bit in mask 2. Storing 0x30 runs to the end with emptyIndex 1, writes 0x30 to
			// slot 1, then clears and sets mask 1. The method returns false when the table write
			// fails or no slot is free.
			for (i = 0; i < EEP_MAX_CLASSES; i++)
			{
				if ( ( storedClasses[i] == 0) && (emptyIndex == EEP_MAX_CLASSES))
				{
					emptyIndex = i;
				}
				if (storedClasses[i] == cmdClass)
					break;
			}
			
			if (i < EEP_MAX_CLASSES)
			{//Class was found
				StoreNodeMaskByte(nodeId,(byte)i,true);//Add support for this class
			}
			else
			{//Class not stored before
				if (emptyIndex < EEP_MAX_CLASSES)
				{
					if (!StoreClassIndex((byte)emptyIndex, cmdClass))//Store class
						return false;
					// This clears only the in-memory mask; storage receives just the one byte
					// written next.
					nodeMasks[emptyIndex].ZWaveNodeMaskClear();
					StoreNodeMaskByte(nodeId,(byte)emptyIndex,true);//Add support for this class
				}
				else
				{
					return false;
				}
			}
			return true;
		}

		//####################################################################
		//### PRIVATE METHODS
		//####################################################################
		bool StoreClassIndex(byte index, byte cmdClass) // Only internal use!!!
		{
			// The in-memory table is updated before the write, so it keeps the new class even when
			// the write throws and false is returned.
			storedClasses[index] = cmdClass;
			try
			{
				if (UsingExternalStorage == false)
					mController.Memory.PutByte(EEPROM_START+index,cmdClass);
				else
				{
					if (PutExternalStorageBuffer != null)
						PutExternalStorageBuffer(EEPROM_START+index, new byte[]{cmdClass}, 1);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return false;
			}
			return true;
		}
		void StoreNodeMaskByte(byte nodeId, byte index , bool val) //Only internal use! , builds in start address of NodeMasks again!
		{
			// Only the single byte holding nodeId's bit is written. For node 10, i = 9>>3 = 1, so
			// the byte goes to offset+1.
			uint offset = (uint)(EEP_CLASS_START + index * EEP_BITMASK_LENGTH) ;
			uint i = (nodeId - 1u) >> 3;
			if (val == true)
				nodeMasks[index].ZWaveNodeMaskSetBit(nodeId);
			else
				nodeMasks[index].ZWaveNodeMaskClearBit(nodeId);
			byte nodeByte = nodeMasks[index].Get(nodeId);

			if (UsingExternalStorage == false)
				mController.Memory.PutByte(offset+i,nodeByte);
			else
			{
				if (PutExternalStorageBuffer != null)
					PutExternalStorageBuffer(offset+i,new byte[]{nodeByte},1);
			}
		}
		void GetStoredMask(byte maskNo)
		{
			try
			{
				byte[] buff = null;

				if (UsingExternalStorage == false)
					buff = mController.Memory.GetBuffer(EEP_CLASS_START+maskNo*EEP_BITMASK_LENGTH , EEP_BITMASK_LENGTH);
				else
				{
					if (GetExternalStorageBuffer != null)
						buff = GetExternalStorageBuffer(EEP_CLASS_START+maskNo*EEP_BITMASK_LENGTH , EEP_BITMASK_LENGTH);
				}

				// Exceptions here are printed and swallowed, so one unreadable mask does not stop
				// Load from reading the rest.
				if (this.nodeMasks.Length > maskNo)
					this.nodeMasks[maskNo].Store(buff);
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}
		void GetStoredClassTable() //only internal use
		{
			try
			{
				byte[] buff = null;
				if (UsingExternalStorage == false)
					buff = mController.Memory.GetBuffer(EEPROM_START , (byte)EEP_MAX_CLASSES);
				else
				{
					if (GetExternalStorageBuffer != null)
						buff = GetExternalStorageBuffer(EEPROM_START , (byte)EEP_MAX_CLASSES);
				}
				// A buffer of the wrong length is ignored. A missing buffer throws into the empty
				// catch. Either way, the previous table stays.
				if (buff.Length == storedClasses.Length)
				{
					storedClasses = buff;
				}
			}
			catch (Exception)
			{
			}
		}
		//####################################################################
		//### PUBLIC_METHODS
		//####################################################################
		public byte[] CmdClasses(byte nodeId)
		{
			// Matches are packed from the front in slot order, then copied into an array of
			// exactly foundCount bytes. A node found in no mask gets an empty array.
			byte[] tmpClasses = new byte[EEP_MAX_CLASSES];
			int foundCount = 0;
			for (uint j = 0; j < EEP_MAX_CLASSES ; j++)
			{
				if (storedClasses[j] == 0) continue;	//Skip index if no CmdClass is stored at this index
				if (nodeMasks[j].ZWaveNodeMaskNodeIn(nodeId))
				{
					tmpClasses[foundCount++] = storedClasses[j];
				}
				
			}
			if (foundCount > 0)
			{
				byte[] res = new byte[foundCount];
				while (foundCount > 0)
				{
					res[foundCount-1] = tmpClasses[foundCount-1];
					foundCount--;
				}
				return res;
			}
			else
				return new byte[0];
		}
		public bool IsSupported(byte nodeId, byte cmdClass)
		{
			byte classIndex = CmdClassToIndex(cmdClass);
			if (classIndex == 0xFF)
				return false;
			else
				return nodeMasks[classIndex].ZWaveNodeMaskNodeIn(nodeId);
		}
		byte CmdClassToIndex(byte cmdClass)
		{
			byte index = 0;
			for (index = 0; index < EEP_MAX_CLASSES; index++)
			{
				if (cmdClass == storedClasses[index]) break;
			}
			// 0xFF is the not-found marker that IsSupported checks for.
			if (index == EEP_MAX_CLASSES) index = 0xFF;
			return index;
		}
		public void ClearEEPROMData()
		{
			// Masks are cleared only after Load; the class table, this copy and the stored one,
			// is zeroed either way.
			if (nodeMasks != null)
			{
				for (int i = 0; i < EEP_MAX_CLASSES; i ++)
				{
					nodeMasks[i].ZWaveNodeMaskClear();

					if (UsingExternalStorage == false)
						mController.Memory.PutBuffer(EEP_CLASS_START+(uint)i * EEP_BITMASK_LENGTH, nodeMasks[i].Get(), EEP_BITMASK_LENGTH);
					else
					{
						if (PutExternalStorageBuffer!= null)
							PutExternalStorageBuffer((uint)(EEP_CLASS_START+i * EEP_BITMASK_LENGTH), nodeMasks[i].Get(), EEP_BITMASK_LENGTH);
					}
				}
			}

			storedClasses = new byte[EEP_MAX_CLASSES];
			if (UsingExternalStorage == false)
				mController.Memory.PutBuffer(EEPROM_START,storedClasses, EEP_MAX_CLASSES);
			else
			{
				if (PutExternalStorageBuffer != null)
					PutExternalStorageBuffer(EEPROM_START, storedClasses, EEP_MAX_CLASSES);
			}
		}


		bool mUsingExternalStorage;

		public bool UsingExternalStorage
		{
			get
			{
				return this.mUsingExternalStorage;
			}
		}
		
		public void LoadAllFromDeviceMemory()
		{
			// After this call the in-memory copies come from controller memory. Later Store calls
			// still go to whichever storage the restored flag names.
			bool old = UsingExternalStorage;
			//Temporarily disable external storage!
			mUsingExternalStorage = false;

			this.Load();//will load from device memory

			//restore flag for external memory usage
			mUsingExternalStorage = old;
		}

		public void StoreAllToDeviceMemory()
		{
			// Copies the current in-memory table and every mask to controller memory, whatever
			// storage is configured. This lets data loaded through the external events be written
			// to the device. nodeMasks must already exist.
			bool old = UsingExternalStorage;
			//Temporarily disable external storage!
			mUsingExternalStorage = false;

			for (byte i = 0; i < storedClasses.Length ; i++)
			{
				// StoreClassIndex catches its own exceptions and its result is ignored here, so a
				// failed byte does not stop the loop.
				this.StoreClassIndex(i,storedClasses[i]);
			}

			for (int i = 0; i < EEP_MAX_CLASSES; i ++)
			{
				mController.Memory.PutBuffer(EEP_CLASS_START+(uint)i * EEP_BITMASK_LENGTH, nodeMasks[i].Get(), EEP_BITMASK_LENGTH);
			}

			//restore flag for external memory usage
			mUsingExternalStorage = old;
		}
	}
}
