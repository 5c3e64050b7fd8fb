// Stand-in for Rewired (input mapping): keyboard maps keep their action element maps, copy, write
// and read XML; a Player holds the action states its controller pushes (the example pushes them).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
namespace Rewired {
  public enum ModifierKeyFlags { None = 0, Control = 1, Alt = 2, Shift = 4, Command = 8 }
  public enum ModifierKey { None, Control, Alt, Shift, Command }
  // Values are Unity's KeyCode values, so the two cast into each other.
  public enum KeyboardKeyCode { None = 0 }
  public enum Pole { Positive, Negative }
  public enum ControllerElementType { Axis, Button }
  public enum ControllerType { Keyboard, Mouse, Joystick, Custom }
  public class ActionElementMap {
    public int id { get; internal set; }
    public int actionId { get; internal set; }
    public ControllerElementType elementType { get; internal set; } = ControllerElementType.Button;
    public Pole axisContribution { get; internal set; }
    public KeyboardKeyCode keyboardKeyCode { get; internal set; }
    public UnityEngine.KeyCode keyCode => (UnityEngine.KeyCode)keyboardKeyCode;
    public ModifierKey modifierKey1 { get; internal set; } public ModifierKey modifierKey2 { get; internal set; } public ModifierKey modifierKey3 { get; internal set; }
    // A keyboard element is identified by its key (Rewired's keyboard element ids, plainly derived).
    public int elementIdentifierId { get; internal set; }
    public string elementIdentifierName => keyCode.ToString();
    internal static int ElementFor(UnityEngine.KeyCode key) => (int)key - 21;
    internal ActionElementMap Copy() => (ActionElementMap)MemberwiseClone();
  }
  public abstract class ControllerMap {
    static int nextId = 1;
    protected readonly List<ActionElementMap> maps = new List<ActionElementMap>();
    public int categoryId, layoutId;
    public abstract ControllerType controllerType { get; }
    public IEnumerable<ActionElementMap> AllMaps => maps;
    public IEnumerable<ActionElementMap> ElementMapsWithAction(int actionId) => maps.Where(m => m.actionId == actionId).ToList();
    public bool DeleteElementMap(int elementMapId) => maps.RemoveAll(m => m.id == elementMapId) > 0;
    public bool DeleteElementMapsWithAction(int actionId) => maps.RemoveAll(m => m.actionId == actionId) > 0;
    protected ActionElementMap Add(ActionElementMap m) { m.id = nextId++; maps.Add(m); return m; }
    public string ToXmlString() => new XElement(controllerType + "Map", new XAttribute("categoryId", categoryId), new XAttribute("layoutId", layoutId),
      new XElement("buttonMaps", maps.Select(m => new XElement("ActionElementMap", new XElement("actionId", m.actionId), new XElement("elementType", (int)m.elementType),
        new XElement("elementIdentifierId", m.elementIdentifierId), new XElement("axisContribution", (int)m.axisContribution), new XElement("keyboardKeyCode", (int)m.keyboardKeyCode),
        new XElement("modifierKey1", (int)m.modifierKey1), new XElement("modifierKey2", (int)m.modifierKey2), new XElement("modifierKey3", (int)m.modifierKey3))))).ToString();
    /// <summary>
    /// The controllerType argument is ignored, and a KeyboardMap is always built. Rewired builds a
    /// map of the controller type it is given.
    /// </summary>
    public static ControllerMap CreateFromXml(ControllerType controllerType, string xmlString) {
      var x = XElement.Parse(xmlString); int I(XElement e, string n) => (int?)e.Element(n) ?? 0;
      var map = new KeyboardMap { categoryId = (int?)x.Attribute("categoryId") ?? 0, layoutId = (int?)x.Attribute("layoutId") ?? 0 };
      foreach (var e in x.Descendants("ActionElementMap"))
        map.Add(new ActionElementMap { actionId = I(e, "actionId"), elementType = (ControllerElementType)I(e, "elementType"), elementIdentifierId = I(e, "elementIdentifierId"), axisContribution = (Pole)I(e, "axisContribution"),
          keyboardKeyCode = (KeyboardKeyCode)I(e, "keyboardKeyCode"), modifierKey1 = (ModifierKey)I(e, "modifierKey1"), modifierKey2 = (ModifierKey)I(e, "modifierKey2"), modifierKey3 = (ModifierKey)I(e, "modifierKey3") });
      return map;
    }
  }
  public class KeyboardMap : ControllerMap {
    public KeyboardMap() {}
    public KeyboardMap(KeyboardMap source) { categoryId = source.categoryId; layoutId = source.layoutId; foreach (var m in source.maps) Add(m.Copy()); }
    public override ControllerType controllerType => ControllerType.Keyboard;
    public bool CreateElementMap(int actionId, Pole axisContribution, UnityEngine.KeyCode keyCode, ModifierKeyFlags modifierKeyFlags) {
      var mods = new List<ModifierKey>();
      foreach (var (f, k) in new[] { (ModifierKeyFlags.Control, ModifierKey.Control), (ModifierKeyFlags.Alt, ModifierKey.Alt), (ModifierKeyFlags.Shift, ModifierKey.Shift), (ModifierKeyFlags.Command, ModifierKey.Command) }) if ((modifierKeyFlags & f) != 0) mods.Add(k);
      while (mods.Count < 3) mods.Add(ModifierKey.None);
      Add(new ActionElementMap { actionId = actionId, axisContribution = axisContribution, keyboardKeyCode = (KeyboardKeyCode)(int)keyCode, elementIdentifierId = ActionElementMap.ElementFor(keyCode), modifierKey1 = mods[0], modifierKey2 = mods[1], modifierKey3 = mods[2] });
      return true;
    }
  }
  public class Player {
    readonly Dictionary<int, float> axes = new Dictionary<int, float>(); readonly HashSet<int> held = new HashSet<int>();
    public Player(int id, string name) { this.id = id; this.name = name; }
    public int id { get; } public string name { get; }
    // The bindings the player's keyboard uses (the game copies the user's profile map in).
    public KeyboardMap keyboardMap;
    /// <summary>
    /// Reads only the set filled through SetButton or SetKey. Rewired's Player instead reads its
    /// assigned controllers through their maps.
    /// </summary>
    public bool GetButton(int actionId) => held.Contains(actionId);
    public float GetAxis(int actionId) => axes.TryGetValue(actionId, out var v) ? v : 0f;
    // Stand-in's own: what a controller would push (the example's typed input).
    public void SetButton(int actionId, bool down) { if (down) held.Add(actionId); else held.Remove(actionId); }
    public void SetAxis(int actionId, float value) { axes[actionId] = value; }
    // A key press fires the bindings on that key's keyboard element.
    public void SetKey(UnityEngine.KeyCode key, bool down) { if (keyboardMap != null) foreach (var m in keyboardMap.AllMaps) if (m.elementIdentifierId == ActionElementMap.ElementFor(key)) SetButton(m.actionId, down); }
  }
}
namespace Rewired.Data.Mapping { static class NamespaceOnly {} }
