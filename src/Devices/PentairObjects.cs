using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
  /// <summary>
  /// Thread-safe database of current objects, keyed by Pentair unique names.
  /// </summary>

  public class PentairObjects
  {
    private readonly Dictionary<string, PentairObject> cObjects = new Dictionary<string, PentairObject>();

    //* Object database, maps “objnam” strings to PentairObject

    public PentairObjects()
    {
    }

    public PentairObject this[string objnam] //* nil if unknown object
    {
      get
      {
        lock (cObjects)
        {
          PentairObject b;
          // A null name gives null instead of letting the dictionary throw.
          return objnam != null && cObjects.TryGetValue(objnam, out b) ? b : null;
        }
      }
    }

    public List<PentairObject> All //* all objects ordered by (type, order, objnam)
    {
      get
      {
        lock (cObjects)
        {
          // Returns a snapshot list, so callers can iterate it without the lock while updates
          // continue.
          return cObjects.Values.OrderBy(b => b.Type).ThenBy(b => b.Order).ThenBy(b => b.Objnam).ToList();
        }
      }
    }

    public List<PentairObject> OfType(string type) //* objects of this TYPE ordered by (order, objnam)
    {
      return All.Where(b => b.Type == type).OrderBy(o => o.Order).ThenBy(o => o.Objnam).ToList();
    }

    public string text(string objnam, string key) //* param string for objnam, nil if unknown
    {
      lock (cObjects)
      {
        // The indexer takes the same lock again; that works because the lock is reentrant on the
        // same thread.
        return this[objnam]?[key];
      }
    }

    internal bool update(JArray objects) //* update existing database from Pentair JSON objects, true when an object got its type
    {
      string objnam;
      PentairObject obj;
      bool typed = false;

      foreach (JObject entry in objects.OfType<JObject>())
      {
        objnam = (string)entry["objnam"];
        JObject values = entry["params"] as JObject;
        // Entries without an objnam or without a params object are skipped.
        if (string.IsNullOrEmpty(objnam) || values == null) continue;

        lock (cObjects)
        {
          // Objects are created the first time they are seen and are never removed.
          if (!cObjects.TryGetValue(objnam, out obj))
          {
            obj = new PentairObject(objnam);
            cObjects[objnam] = obj;
          }

          bool hadType = obj.Type.Length > 0;
          obj.update(values);
          // True only when an object had no OBJTYP before this call and has one after it.
          if (!hadType && obj.Type.Length > 0) typed = true;
        }
      }

      return typed;
    }
  }
}
