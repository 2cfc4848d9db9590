// Stand-in for Rewired (the game's controller input library), written for this project: a player's joysticks
// with named buttons and axes, and the standard gamepad template. The host sets what is pressed and starts
// each frame with NextFrame, which moves every value into valuePrev.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Rewired
{
    public class Player : Il2CppObjectBase
    {
        public int id;
        public ControllerHelper controllers = new();

        /// <summary>Stand-in only: a new frame for every joystick.</summary>
        public void NextFrame()
        {
            foreach (Joystick joystick in controllers.Joysticks) joystick?.NextFrame();
        }
    }

    public class ControllerHelper : Il2CppObjectBase
    {
        public List<Joystick> Joysticks = new();
        public int joystickCount => Joysticks.Count;
    }

    public class Controller : Il2CppObjectBase
    {
        public class Element : Il2CppObjectBase
        {
            public string name;
        }

        public class Button : Element
        {
            public bool value;
            public bool valuePrev;
        }

        public class Axis : Element
        {
            public float value;
            public float valuePrev;
        }

        public string name;
        public string hardwareName;
        public int id;
        public List<Button> Buttons = new();
        public int buttonCount => Buttons.Count;
    }

    /// <summary>A pad. Its buttons are named "Button 0"…, its axes "Axis 0"….</summary>
    public class Joystick : Controller
    {
        public List<Axis> Axes = new();
        public int axisCount => Axes.Count;
        /// <summary>The templates this pad supports (empty for a pad without the standard layout).</summary>
        public List<IControllerTemplate> templates = new();

        public Joystick() { }

        public Joystick(string name, int id, int buttonCount, int axisCount)
        {
            this.name = name;
            hardwareName = name;
            this.id = id;
            for (int i = 0; i < buttonCount; i++) Buttons.Add(new Button { name = "Button " + i });
            for (int i = 0; i < axisCount; i++) Axes.Add(new Axis { name = "Axis " + i });
        }

        public IControllerTemplate GetTemplate(Guid templateTypeGuid)
        {
            foreach (IControllerTemplate template in templates)
                if (template != null && template.templateTypeGuid == templateTypeGuid) return template;
            return null;
        }

        /// <summary>Stand-in only: a new frame, each button's and axis's value becomes its valuePrev.</summary>
        public void NextFrame()
        {
            foreach (Button button in Buttons) button.valuePrev = button.value;
            foreach (Axis axis in Axes) axis.valuePrev = axis.value;
        }
    }

    /// <summary>A controller layout whose elements are found by id. (An interface in Rewired; Il2CppInterop makes it a class.)</summary>
    public class IControllerTemplate : Il2CppObjectBase
    {
        public Guid templateTypeGuid;
        public Dictionary<int, IControllerTemplateElement> elements = new();

        public IControllerTemplateElement GetElement(int elementId) =>
            elements.TryGetValue(elementId, out IControllerTemplateElement element) ? element : null;
    }

    public class IControllerTemplateElement : Il2CppObjectBase
    {
        public int id;
        public string name;
    }

    /// <summary>A template button; it reads the joystick button it is mapped to.</summary>
    public class IControllerTemplateButton : IControllerTemplateElement
    {
        public Controller.Button source;
        public bool value => source != null && source.value;
        public bool justPressed => source != null && source.value && !source.valuePrev;
    }

    /// <summary>The standard gamepad layout.</summary>
    public class GamepadTemplate : IControllerTemplate
    {
        public static readonly Guid typeGuid = new("5ad0a5a0-0000-4000-8000-000000000001");
        public const int elementId_actionBottomRow1 = 101;
        public const int elementId_rightShoulder1 = 102;
        public const int elementId_dPadRight = 103;
        public const int elementId_dPadLeft = 104;

        public GamepadTemplate() { templateTypeGuid = typeGuid; }

        /// <summary>The layout on a pad with the usual button numbers: A = Button 0, R1 = Button 5,
        /// d-pad right = Button 11, d-pad left = Button 13 (where the pad has them).</summary>
        public GamepadTemplate(Joystick joystick) : this()
        {
            Map(joystick, elementId_actionBottomRow1, 0, "Action Bottom Row 1");
            Map(joystick, elementId_rightShoulder1, 5, "Right Shoulder 1");
            Map(joystick, elementId_dPadRight, 11, "D-Pad Right");
            Map(joystick, elementId_dPadLeft, 13, "D-Pad Left");
        }

        /// <summary>Points the template button elementId at the joystick's button of that index.</summary>
        public void Map(Joystick joystick, int elementId, int buttonIndex, string name)
        {
            if (joystick == null || buttonIndex < 0 || buttonIndex >= joystick.buttonCount) return;
            elements[elementId] = new IControllerTemplateButton { id = elementId, name = name, source = joystick.Buttons[buttonIndex] };
        }
    }
}
