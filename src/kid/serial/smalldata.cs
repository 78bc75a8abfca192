/*
 * Keeps a bounded in-memory store of small values keyed either by a 32-bit number or by a string,
 * each entry holding a 64-bit number and either one string or a list of strings. Both key spaces
 * share one doubly linked list ordered by last write. Every Set and every record read by Load goes
 * through getItem, which moves an existing entry to the tail or appends a new one, and _limit then
 * evicts from the head until the combined count fits MaxData. Reads only look up the dictionaries
 * and leave the order unchanged. The dictionaries and list are touched under the cs lock, and Save
 * and Load convert the list to a binary stream and back in head-to-tail order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace kid.serial {
public class SmallData {
	/// <summary>
	/// Upper bound on the total entries across both dictionaries, enforced by _limit whenever a new
	/// entry is created.
	/// </summary>
	public uint MaxData;
	/// <summary>
	/// Longest allowed string id, string value or list element, in chars; beyond it Set and Load
	/// throw InvalidDataException.
	/// </summary>
	public uint MaxString=260;
	public uint MaxStringNumber=256;

	/// <summary>
	/// Magic number that Save writes first; Load rejects a stream that does not start with it.
	/// </summary>
	private const UInt32 streamId = 0x4288E816;
	/// <summary>
	/// Lock object guarding both dictionaries and the linked list.
	/// </summary>
	private object cs=new object();
	private Dictionary<UInt32,SmallDataItem> uintDictionary;
	private Dictionary<string,SmallDataItem> stringDictionary;
	/// <summary>
	/// Head of the list: the entry written longest ago, and the first one _limit evicts.
	/// </summary>
	private SmallDataItem link_first;
	private SmallDataItem link_last;

	/// <summary>
	/// One stored entry, held in exactly one dictionary; a null stringId marks it as keyed by
	/// uintId. The number and the text are independent fields, so setting a number keeps any string
	/// already there.
	/// </summary>
	public class SmallDataItem {
		public SmallDataItem link_previous;
		public SmallDataItem link_next;
		public UInt32 uintId;
		public string stringId;
		public int priority;
		public Int64 longData;
		public string stringData;
		public List<string> stringList;
	}

	private void _link_add_first(SmallDataItem c) {
		if (link_first==null) {link_last=c;} else {link_first.link_previous=c;}
		c.link_previous=null;
		c.link_next=link_first;
		link_first=c;
	}
	/// <summary>
	/// Appends c after the tail; on an empty list c becomes both head and tail.
	/// </summary>
	private void _link_add_last(SmallDataItem c) {
		if (link_last==null) {link_first=c;} else {link_last.link_next=c;}
		c.link_previous=link_last;
		c.link_next=null;
		link_last=c;
	}
	/// <summary>
	/// Unlinks c and clears its pointers; c must currently be in the list. The head case promotes
	/// the next item or empties the list, the tail case promotes the previous one, and a middle
	/// item has its neighbours joined.
	/// </summary>
	private void _link_delete(SmallDataItem c) {
		if (c.link_previous==null) {
			link_first=c.link_next;
			if (link_first!=null) {
				link_first.link_previous=null;
			} else {
				link_last=null;
			}
			c.link_next=null;
		} else {
			if (c.link_next==null) {
				link_last=c.link_previous;
				if (link_last!=null) {
					link_last.link_next=null;
				} else {
					link_first=null;
				}
				c.link_previous=null;
			} else {
				c.link_previous.link_next=c.link_next;
				c.link_next.link_previous=c.link_previous;
				c.link_previous=null;
				c.link_next=null;
			}
		}
	}

// コンストラクタ
	public SmallData(uint max) {
		MaxData=max;
		stringDictionary=new Dictionary<string,SmallDataItem>();
		uintDictionary=new Dictionary<UInt32,SmallDataItem>();
	} 

	#region public methods

	/// <summary>
	/// An existing entry always yields true here, even if only text was set, in which case data is
	/// the default 0.
	/// </summary>
	public bool Get(string id,out Int64 data) {
		lock (cs) {
			SmallDataItem item;
			if (stringDictionary.TryGetValue(id,out item)) {
				data=item.longData;
				return true;
			}
			data=0;
			return false;
		}
	}

	/// <summary>
	/// Yields false both when the id is missing and when the entry holds no single string, for
	/// example after a list was set.
	/// </summary>
	public bool Get(string id,out string data) {
		lock (cs) {
			SmallDataItem item;
			if (stringDictionary.TryGetValue(id,out item)) {
				data=item.stringData;
				if (data==null) {return false;}
				return true;
			}
			data=null;
			return false;
		}
	}

	public bool Get(string id,out List<string> data) {
		lock (cs) {
			SmallDataItem item;
			if (stringDictionary.TryGetValue(id,out item)) {
				// The stored list object itself is returned, not a copy, so changes by the caller
				// alter the stored value.
				data=item.stringList;
				if (data==null) {return false;}
				return true;
			}
			data=null;
			return false;
		}
	}

	public bool Get(UInt32 id,out Int64 data) {
		lock (cs) {
			SmallDataItem item;
			if (uintDictionary.TryGetValue(id,out item)) {
				data=item.longData;
				return true;
			}
			data=0;
			return false;
		}
	}

	public bool Get(UInt32 id,out string data) {
		lock (cs) {
			SmallDataItem item;
			if (uintDictionary.TryGetValue(id,out item)) {
				data=item.stringData;
				if (data==null) {return false;}
				return true;
			}
			data=null;
			return false;
		}
	}

	public bool Get(UInt32 id,out List<string> data) {
		lock (cs) {
			SmallDataItem item;
			if (uintDictionary.TryGetValue(id,out item)) {
				data=item.stringList;
				if (data==null) {return false;}
				return true;
			}
			data=null;
			return false;
		}
	}

	public void Set(UInt32 id,Int64 data) {
		SmallDataItem item;
		lock (cs) {
			item=getItem(id);
			// Only the number is replaced; any string or list on the entry stays.
			item.longData=data;
		}
	}

	public void Set(UInt32 id,string data) {
		// Checked before the lock is taken, so an oversized value leaves the store unchanged.
		if (data.Length > MaxString) { throw new InvalidDataException(); }
		lock (cs) {
			SmallDataItem item=getItem(id);
			item.stringData=data;
			// A single string and a list are exclusive: setting one clears the other.
			item.stringList=null;
		}
	}

	public void Set(UInt32 id,List<string> data) {
		if (data.Any(x => x.Length > MaxString)) { throw new InvalidDataException(); }
		if (data.Count > MaxStringNumber) { throw new InvalidDataException(); }
		lock (cs) {
			SmallDataItem item=getItem(id);
			item.stringData=null;
			// The caller's list is kept by reference, not copied.
			item.stringList=data;
		}
	}

	public void Set(string id,Int64 data) {
		if (id.Length > MaxString) { throw new InvalidDataException(); }
		SmallDataItem item;
		lock (cs) {
			item=getItem(id);
			item.longData=data;
		}
	}

	public void Set(string id,string data) {
		if (id.Length > MaxString) { throw new InvalidDataException(); }
		if (data.Length > MaxString) { throw new InvalidDataException(); }
		lock (cs) {
			SmallDataItem item=getItem(id);
			item.stringData=data;
			item.stringList=null;
		}
	}

	public void Set(string id,List<string> data) {
		if (id.Length > MaxString) { throw new InvalidDataException(); }
		if (data.Any(x => x.Length > MaxString)) { throw new InvalidDataException(); }
		if (data.Count > MaxStringNumber) { throw new InvalidDataException(); }
		lock (cs) {
			SmallDataItem item=getItem(id);
			item.stringData=null;
			item.stringList=data;
		}
	}

	public bool Get(UInt32 id,out int data) {
		Int64 _data;
		data=0;
		if (Get(id,out _data)==false) {return false;}
		// The cast back to int undoes the widening in Set(int): a stored 4294967295 comes back as
		// -1.
		data=(int)_data;
		return true;
	}

	public bool Get(UInt32 id,out bool data) {
		Int64 _data;
		data=false;
		if (Get(id,out _data)==false) {return false;}
		// Any nonzero number reads as true.
		if (_data==0) {data=false;} else {data=true;}
		return true;
	}

	public bool Get(string id,out int data) {
		Int64 _data;
		data=0;
		if (Get(id,out _data)==false) {return false;}
		data=(int)_data;
		return true;
	}

	public bool Get(string id,out bool data) {
		Int64 _data;
		data=false;
		if (Get(id,out _data)==false) {return false;}
		if (_data==0) {data=false;} else {data=true;}
		return true;
	}

	public void Set(UInt32 id,int data) {
		// The int goes through UInt32 first, so -1 is stored in longData as 4294967295.
		Set(id,(Int64)((UInt32)data));
	}

	public void Set(UInt32 id,bool data) {
		if (data) {Set(id,(Int64)1);} else {Set(id,(Int64)0);}
	}

	public void Set(string id,int data) {
		Set(id,(Int64)((UInt32)data));
	}

	public void Set(string id,bool data) {
		if (data) {Set(id,(Int64)1);} else {Set(id,(Int64)0);}
	}

	#endregion

	#region private methods

	/// <summary>
	/// Finds or creates the entry for a numeric id and makes it the newest at the tail; must run
	/// under cs. A new entry can push the count past MaxData, so _limit runs right after it is
	/// linked.
	/// </summary>
	private SmallDataItem getItem(UInt32 id) {
		SmallDataItem r;
		if (uintDictionary.TryGetValue(id,out r)) {
			_link_delete(r);
			_link_add_last(r);
		} else {
			r=new SmallDataItem();
			r.uintId=id;
			uintDictionary.Add(id,r);
			_link_add_last(r);
			_limit();
		}
		return r;
	}

	private SmallDataItem getItem(string id) {
		SmallDataItem r;
		if (stringDictionary.TryGetValue(id,out r)) {
			_link_delete(r);
			_link_add_last(r);
		} else {
			r=new SmallDataItem();
			r.stringId=id;
			stringDictionary.Add(id,r);
			_link_add_last(r);
			_limit();
		}
		return r;
	}

	private void _limit() {
		// n is how many entries exceed MaxData. Example: MaxData 2 with entries A and B plus a new
		// C gives n = 1, so only A at the head is evicted.
		for (int n=uintDictionary.Count+stringDictionary.Count-(int)MaxData;n>0;n--) {
			if (link_first.stringId==null) {
				uintDictionary.Remove(link_first.uintId);
			} else {
				stringDictionary.Remove(link_first.stringId);
			}
			_link_delete(link_first);
		}
	}

	#endregion

	#region Serialization/Deserialization

	/// <summary>
	/// Merges into the current store rather than replacing it: existing ids are overwritten and
	/// moved to the tail, and reading records in saved head-to-tail order rebuilds that order. The
	/// stream must support Length and Position, since the loop runs until the position reaches the
	/// end.
	/// </summary>
	public void Load(Stream stream) {
		if (stream==null) {throw new ArgumentException();}
		lock (cs) {
			// leaveOpen is true so disposing the reader does not close the caller's stream.
			using (BinaryReader r=new BinaryReader(stream,Encoding.Unicode,true)) {
				if (r.ReadUInt32()==streamId) {} else {throw new InvalidDataException();}
				while (stream.Position!=stream.Length) {
					SmallDataItem item=null;
					UInt32 type=r.ReadUInt32();
					if (type==0) {
						var a=r.ReadUInt32();
						item=getItem(a);
					} else if (type==1) {
						var a=r.ReadString();
						if (a.Length>MaxString) { throw new InvalidDataException(); }
						item=getItem(a);
					} else {
						throw new InvalidDataException();
					}
					item.priority=r.ReadInt32();
					item.longData=r.ReadInt64();
					// Payload tag: 0 for none, 1 for a single string, and a larger value is one
					// more than a list length, e.g. 4 means a list of 3 strings.
					var f=r.ReadUInt32();
					if (f==0) {
						item.stringData=null;
						item.stringList=null;
					} else if (f==1) {
						item.stringData=r.ReadString();
						if (item.stringData.Length>MaxString) { throw new InvalidDataException(); }
						item.stringList=null;
					} else {
						// Removing the offset gives the real count, which is checked against
						// MaxStringNumber before the list is allocated.
						f--;
						if (f>MaxStringNumber) { throw new InvalidDataException(); }
						item.stringList=new List<string>((int)f);
						while (f != 0) {
							var s=r.ReadString();
							if (s.Length>MaxString) { throw new InvalidDataException(); }
							item.stringList.Add(s);
							f--;
						}
						item.stringData=null;
					}
				}
			}
		}
	}

	/// <summary>
	/// Writes the magic number, then one record per entry from head to tail: a UInt32 key type (0
	/// numeric, 1 string), the key, priority as Int32, the Int64 number and the payload tag with
	/// its strings.
	/// </summary>
	public void Save(Stream stream) {
		SmallDataItem item;
		if (stream==null) {throw new ArgumentException();}
		lock (cs) {
			// Always writes from position 0, cuts off any older, longer data and rewinds afterwards.
			stream.Position=0;
			// Strings get BinaryWriter's length prefix and UTF-16 text, matching the reader in
			// Load; leaveOpen keeps the stream usable afterwards.
			using (BinaryWriter w=new BinaryWriter(stream,Encoding.Unicode,true)) {
				w.Write(streamId);
				item=link_first;
				while (item!=null) {
					if (item.stringId==null) {
						w.Write((UInt32)0);
						w.Write(item.uintId);
					} else {
						w.Write((UInt32)1);
						w.Write(item.stringId);
					}
					w.Write(item.priority);
					w.Write(item.longData);
					// An empty list is written as no data (0), since a count of 1 marks a plain string.
					if (item.stringList!=null && item.stringList.Count!=0) {
						// Written as Int32 and read back by Load as a UInt32 from the same four
						// bytes.
						w.Write(item.stringList.Count+1);
						foreach (var s in item.stringList) {
							w.Write(s);
						}
					} else {
						if (item.stringData!=null) {
							w.Write(1);
							w.Write(item.stringData);
						} else {
							w.Write(0);
						}
					}
					item=item.link_next;
				}
			}
			stream.SetLength(stream.Position);
			stream.Position=0;
		}
	}

	#endregion
}
}
