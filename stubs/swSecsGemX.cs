// Stand-in for the SECS communication control's library (see README): SECS-II items (SEMI E5),
// messages and transactions as src/WinForm.cs uses them.
using System;
using System.Collections.Generic;
using System.Text;

namespace swSecsGemX
{
	/// SECS-II format codes.
	public enum TxSecsItemType { SECS_LIST = 0x00, SECS_BINARY = 0x08, SECS_ASCII = 0x10 }

	/// One SECS-II item; an item of another format from a peer keeps its code and bytes.
	public class swSecsItem
	{
		internal List<swSecsItem> items = new List<swSecsItem>();
		private byte[] data = new byte[0];

		public TxSecsItemType ItemType { get; set; }

		/// Items of a list, else elements of the data.
		public int ItemSize
		{
			get { return ItemType == TxSecsItemType.SECS_LIST ? items.Count : data.Length; }
			set { Array.Resize(ref data, value); }
		}

		public string DataAsText
		{
			get { return Encoding.ASCII.GetString(data); }
			set { data = Encoding.ASCII.GetBytes(value); }
		}

		public swSecsItem AddNewItem()
		{
			swSecsItem item = new swSecsItem();
			items.Add(item);
			return item;
		}

		public swSecsItem get_Item(int index)
		{
			return index < items.Count ? items[index] : null;
		}

		public int get_ElementAsLong(int index)
		{
			return data[index];
		}

		public void set_ElementAsLong(int index, int value)
		{
			data[index] = (byte)value;
		}

		internal void Write(List<byte> output)
		{
			int size = ItemSize;
			int lengthBytes = size > 0xFFFF ? 3 : size > 0xFF ? 2 : 1;
			output.Add((byte)((int)ItemType << 2 | lengthBytes));
			for (int shift = (lengthBytes - 1) * 8; shift >= 0; shift -= 8)
				output.Add((byte)(size >> shift));
			if (ItemType == TxSecsItemType.SECS_LIST)
				foreach (swSecsItem item in items)
					item.Write(output);
			else
				output.AddRange(data);
		}

		internal static swSecsItem Read(byte[] input, ref int position)
		{
			swSecsItem item = new swSecsItem();
			item.ItemType = (TxSecsItemType)(input[position] >> 2);
			int lengthBytes = input[position++] & 3, size = 0;
			while (lengthBytes-- > 0)
				size = size << 8 | input[position++];
			if (item.ItemType == TxSecsItemType.SECS_LIST)
				while (size-- > 0)
					item.items.Add(Read(input, ref position));
			else
			{
				item.data = new byte[size];
				Array.Copy(input, position, item.data, 0, size);
				position += size;
			}
			return item;
		}
	}

	/// A SECS-II message; the one child of RootItem is its body.
	public class swSecsMessage
	{
		public int SecsStream { get; set; }
		public int SecsFunction { get; set; }
		public bool ReplyExpected { get; set; }
		public swSecsItem RootItem { get; } = new swSecsItem();

		public override string ToString()
		{
			return "S" + SecsStream + "F" + SecsFunction + (ReplyExpected ? " W" : "");
		}
	}

	public class swSecsTransaction
	{
		public swSecsMessage Primary { get; internal set; }
		public swSecsMessage Secondary { get; internal set; }
		internal uint SystemBytes;
		internal int SessionId;
		internal DateTime Deadline;
	}
}
