/*
 * Places game objects carrying a Bou component onto a 2D stage and removes them again. It tracks
 * the shown scenario, a numeric state and the objects that carry a Mood. Start must run first: it
 * maps each BouType to one of six child transforms, splits area into four side-by-side quarters,
 * builds a debug LineRenderer and sizes the wall colliders. placed puts an object under its layer,
 * positions entities and items, and hides earlier weather and moods; took reverses this by falling
 * back to the newest remaining object on the same layer. Mood changes reach bouppeteer through
 * ApplyMood, and Clear destroys everything under children tagged Layer and resets the tracked
 * state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BelviRen;
using UnityEngine;
using UnityEngine.EventSystems;

public class Stage3 : MonoBehaviour
{
    /// <summary>
    /// Stage rectangle in world units; y is used as the top edge and y + height as the bottom.
    /// Start splits it into subarea, and UpdateWall and UpdateDebugArea read it again every frame
    /// while ShowDebugArea is on.
    /// </summary>
    public Rect area;

    [Range(0.02f, 0.2f)]
    public float DebugLineWidth = 0.02f;

    [SerializeField] private TouchInput touchInputScript;
    public Bouppeteer3 bouppeteer;

    /// <summary>
    /// Filled in Start, where several types share the entity and item layers; the scenery front
    /// layer has no type. Looking up a type that Start did not add throws KeyNotFoundException in
    /// GetLastAfter, CountBous and similar lookups.
    /// </summary>
    [HideInInspector] public Dictionary<BelviRen.BouType, Transform> TypeToLayer;

    private Transform StateLayer;

    /// <summary>
    /// Four quarters of area, built in Start only; later edits to area do not change them.
    /// </summary>
    [HideInInspector] public Rect[] subarea = new Rect[4];

    //sorting layers
    private Transform ScenarioLayer;
    private Transform EntityLayer;
    private Transform ItemLayer;
    private Transform SceneryFrontLayer;
    private Transform WeatherLayer;
    private Transform ReactiveLayer;


    private Scenario CurrentScenario;
    /// <summary>
    /// Value of the newest placed State. It becomes 0 when took removes the last State or when
    /// Clear runs, and it is handed to scenarios when they are shown.
    /// </summary>
    private int state;
    public GameObject wall;

    private LineRenderer DebugLineRenderer;
    public Material DebugLineMaterial;
    public bool ShowDebugArea;
    private GameObject DebugArea;

    private GameObject currentMood;
    /// <summary>
    /// Objects with a Mood, keyed by their Bou; Dictionary.Add throws if the same Bou is placed
    /// again while still listed.
    /// </summary>
    private Dictionary<Bou, GameObject> MoodList;

    void Start()
    {
        // Starting with this stage as the current mood means the first ApplyMood with any other
        // object reaches bouppeteer.
        currentMood = gameObject;
        currentMood.AddComponent<Mood>();

        TypeToLayer = new Dictionary<BelviRen.BouType, Transform>();

        // Requires at least six children in this order: scenario, entity, item, scenery front,
        // weather, state.
        ScenarioLayer = transform.GetChild(0);
        TypeToLayer.Add(BelviRen.BouType.Scenario, ScenarioLayer);

        EntityLayer = transform.GetChild(1);
        TypeToLayer.Add(BelviRen.BouType.Animal, EntityLayer);
        TypeToLayer.Add(BelviRen.BouType.Protagonist, EntityLayer);
        TypeToLayer.Add(BelviRen.BouType.Antagonist, EntityLayer);

        ItemLayer = transform.GetChild(2);
        TypeToLayer.Add(BelviRen.BouType.Object, ItemLayer);
        TypeToLayer.Add(BelviRen.BouType.Instrument, ItemLayer);

        SceneryFrontLayer = transform.GetChild(3);

        WeatherLayer = transform.GetChild(4);
        TypeToLayer.Add(BelviRen.BouType.Weather, WeatherLayer);

        StateLayer = transform.GetChild(5);
        TypeToLayer.Add(BelviRen.BouType.State, StateLayer);


        MoodList = new Dictionary<Bou, GameObject>();

        var half = area.width / 2;
        var quarter = half / 2;

        // Each Rect here stores its right edge (not a width) in the width slot and its bottom edge
        // in the height slot; CountBousByArea, findEmptyAreaX and placed read width as a right
        // edge. Example: area x=-8, width=16 gives half=8, quarter=4, so the quarters span -8..-4,
        // -4..0, 0..4, 4..8.
        subarea[0] = new Rect(area.x, area.y, area.x + quarter, area.y + area.height);
        subarea[1] = new Rect(area.x + quarter, area.y, area.x + half, area.y + area.height);
        subarea[2] = new Rect(area.x + half, area.y, area.x + half + quarter, area.y + area.height);
        subarea[3] = new Rect(area.x + half + quarter, area.y, area.x + area.width, area.y + area.height);

        // The debug outline gets its own object, so Update can toggle it with SetActive without
        // touching the stage.
        DebugArea = new GameObject("m");
        DebugArea.name = "ScenarioArea";
        DebugLineRenderer = DebugArea.AddComponent<LineRenderer>();
        DebugLineRenderer.sortingLayerName = "Entity";
        DebugLineRenderer.sortingOrder = -1;
        DebugLineRenderer.loop = false;
        DebugLineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        DebugLineRenderer.receiveShadows = false;
        DebugLineRenderer.material = DebugLineMaterial;
        DebugLineRenderer.useWorldSpace = true;

        // Walls and outline are built once here; Update rebuilds them only while ShowDebugArea is
        // on.
        UpdateWall();
        UpdateDebugArea();
    }

    /// <summary>
    /// Picks the first entry in enumeration order whose key is not last, then moves to later
    /// entries created before last and after the current pick. Example with last created at 10 and
    /// entries 3, 7, 12: 3 is picked, 7 replaces it, 12 is skipped, so 7 is returned. Returns null
    /// when the list is empty or holds only last.
    /// </summary>
    public KeyValuePair < Bou, GameObject >? GetLastMoodAfter(Bou last)
    {
        if (MoodList.Count == 0) return null;

        Bou selected = null;
        foreach (var it in MoodList)
            if (selected == null && it.Key != last)
                selected = it.Key;
            else
            {
                var bou = it.Key;
                if (selected != null && bou.createdOn< last.createdOn && bou.createdOn > selected.createdOn)
                    selected = it.Key;
            }

        return selected != null ? (KeyValuePair<Bou, GameObject>?)new KeyValuePair<Bou, GameObject>(selected, MoodList[selected]) : null;
    }

    /// <summary>
    /// Returns the newest object by createdOn on like's layer, other than like itself. Returns null
    /// for a null like, for an object without a Bou, or when no other child exists.
    /// </summary>
    public GameObject GetLastAfter(GameObject like)
    {
        if (like == null) return null;

        Bou selected = null;

        Bou obj = like.GetComponent<Bou>();
        if (obj == null) return null;

        // This lookup sits outside the try, so an unmapped type throws instead of returning null.
        Transform layer = TypeToLayer[obj.type];

        // Any exception while scanning the children makes the result null.
        try
        {
            for (int i = 0; i < layer.childCount; i++)
            {
                var item = layer.GetChild(i).gameObject;
                Bou bob = item.GetComponent<Bou>();
                if (item == like) continue;
                if (selected == null || bob.createdOn > selected.createdOn)
                    selected = bob;
            }

            return selected== null ? null:selected.gameObject;
        }catch
        {
            return null;
        }

        
    }

    /// <summary>
    /// Counts entities per quarter by x only, using each Rect's width slot as its right edge. An x
    /// on a shared edge counts toward the lower index because of the break; for quarters -8..-4 and
    /// -4..0, x = -4 counts in quarter 0. An x outside area is not counted.
    /// </summary>
    public int[] CountBousByArea(List<Entity> list)
    {
        var count = new int[subarea.Length];
        foreach (Entity b in list)
        {
            for (var i = 0; i < subarea.Length; i++)
            {
                var sa = subarea[i];
                if (b.x >= sa.x && b.x <= sa.width)
                {
                    count[i] += 1;
                    break;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Counting this type of Bou on this stage *Expensive operation*.
    /// </summary>
    /// <param name="except"> self object instance (saves time)</param>
    public int CountBous(BouType type, BelviRen.Bou except = null)
    {
        var count = 0;

        // Layers hold several types, so each child is still filtered by its own type.
        Transform layer = TypeToLayer[type];
        for (var i = 0; i < layer.childCount; i++)
        {
            BelviRen.Bou bou = layer.GetChild(i).GetComponent<BelviRen.Bou>();
            // Unity's bool conversion makes a null or destroyed except skip this test.
            if (except && except == bou) continue;
            if (bou.type == type) count++;
        }


        return count;
    }

    /// <summary>
    /// With interval set, the mood is always forwarded. Otherwise it is forwarded only when it
    /// differs from currentMood, which it then replaces. A null moo is replaced by a new "n" object
    /// with a Mood only if GameObject.Find finds no active "n"; otherwise moo stays null and is
    /// passed on as is.
    /// </summary>
    public void ApplyMood(GameObject moo = null, bool interval = false)
    {
        if(moo == null && GameObject.Find("n")==null)
        {
            moo = new GameObject("n");
            moo.AddComponent<Mood>();
        }

       
        if (interval)
            bouppeteer.ApplyMood(moo, interval);

        if (!interval && moo != currentMood) {
            currentMood = moo;
            bouppeteer.ApplyMood(moo, interval);
        }
    }

    /// <summary>
    /// Returns a random index among the quarters holding the fewest entities. For counts {2,0,1,0},
    /// available is {1,3}, and Random.Range with an int upper bound, which is exclusive, picks one
    /// of them.
    /// </summary>
    private int pickArea(int[] count)
    {
        var empty = Mathf.Min(count);
        var available = new List<int>();
       

        for (var i = 0; i < count.Length; i++)
        {
            if (count[i] == empty)
            available.Add(i);
        }

        return available[UnityEngine.Random.Range(0, available.Count)];
    }

    /// <summary>
    /// For each listed entity closer than size to the candidate, mirrors x across 0, then redraws x
    /// inside the least crowded quarter until it is clear. The counter i is never reset, so all
    /// entities share at most 10 redraws. Example: start (3, -4.1), size 2, entity at (2.5, -4.1):
    /// x becomes -3, the distance is 5.5, and no redraw happens. Counts are taken once, before the
    /// loop.
    /// </summary>
    private float findEmptyAreaX(Vector2 start, float size, List<Entity> list)
    {
        var answer = start;

        var count = CountBousByArea(list);

        var i = 0;
        foreach (Entity b in list)
            if (Vector2.Distance(b.position, answer) < size)
            {
                //choose otherside
                var id = pickArea(count);

                answer.x = -answer.x;
                for (; i < 10 && Vector2.Distance(b.position, answer) < size; i++)
                    answer.x = UnityEngine.Random.Range(subarea[id].x, subarea[id].width);
            }

        return answer.x;
    }

    public void placed(GameObject bb, bool place = true,
        [CallerMemberName] string name = "", [CallerLineNumber] int numb = 0)
    {
        if (bb == null) return;

        var bou = bb.GetComponent<BelviRen.Bou>();

        // The new scenario is shown with the current state before the old one is hidden, and then
        // any State object is shown again.
        if (bou.type == BelviRen.BouType.Scenario)
        {
            var s = bou.GetComponent<Scenario>();
            s.gameObject.SetActive(true);
            s.BackLayer = ScenarioLayer;
            s.FrontLayer = SceneryFrontLayer;
            s.Show(state, true);


            if (CurrentScenario != null) CurrentScenario.Hide(true);
            CurrentScenario = s;


            if (FindObjectOfType<State>() != null)
            {
                Debug.Log("WAAAAAAAAAAAAAAAAAAAAAAA");
                FindObjectOfType<State>().Show();
            }
        }
        else if (bou.type == BelviRen.BouType.State)
        {
            var s = bou.GetComponent<BelviRen.State>();
            if (s != null)
            {
                // The State object moves under StateLayer, and its value is passed to the shown
                // scenario.
                state = s.value;
                s.transform.parent = StateLayer;
                if (CurrentScenario) CurrentScenario.state = state;
            }
        }
        else if (bou.type == BelviRen.BouType.Weather)
        {
            // After reparenting, every other weather child is hidden and deactivated, so only the
            // newest one stays active; took reactivates one of them later.
            bb.transform.parent = WeatherLayer;
            if (WeatherLayer.childCount > 0)
                for (var i = 0; i < WeatherLayer.childCount; i++)
                {
                    Transform C = WeatherLayer.GetChild(i);
                    GameObject Go = C.gameObject;
                    if (C.gameObject == bb) continue;
                    C.GetComponent<Weather>().Hide();
                    Go.SetActive(false);
                }

            bb.gameObject.GetComponent<Weather>().Show();
        }
        else if (bou.isEntity)
        {
            // z is 1 and x starts as a random value across the whole area. Protagonists, animals
            // and antagonists then get a fixed y and an x moved away from others of their own
            // type; any other entity type keeps y 0.
            var presetPos = new Vector3(0, 0, 1);
            
            var x = Random.Range(subarea[0].x, subarea[3].width);
           presetPos.x = x;

            // Collected before bb is parented, so bb is not compared with itself.
            var EntitiesPlaced = EntityLayer.GetComponentsInChildren<Entity>();
           
            if (bou.type == BelviRen.BouType.Protagonist)
            {
                presetPos.y = -4.1f;
                var list = new List<Entity>();

                foreach (Entity b in EntitiesPlaced)
                    if (b.type == BouType.Protagonist)
                        list.Add(b);

                presetPos.x = findEmptyAreaX(presetPos, 2f, list);
            }
            else if (bou.type == BelviRen.BouType.Animal)
            {
                presetPos.y = -3.1f;
                var list = new List<Entity>();

                foreach (Entity b in EntitiesPlaced)
                    if (b.type == BouType.Animal)
                        list.Add(b);

                presetPos.x = findEmptyAreaX(presetPos, 4f, list);
            }
            else if (bou.type == BelviRen.BouType.Antagonist)
            {
                presetPos.y = -3.6f;
                var list = new List<Entity>();

                foreach (Entity b in EntitiesPlaced)
                    if (b.type == BouType.Antagonist)
                        list.Add(b);

                presetPos.x = findEmptyAreaX(presetPos, 4f, list);
            }

            bb.transform.SetPositionAndRotation(presetPos, Quaternion.identity);
            bb.transform.parent = EntityLayer;

            bou.setVisible();
        }
        else if (bou.isItem)
        {
            // center is the bottom edge plus area.y. Example: area y -4, height 6 gives bottom 2,
            // center -2, mid -1, dist -0.125 and y -1.125. x is drawn across the first two
            // quarters.
            var presetPos = new Vector3(0, 0, 1);
            var center = subarea[0].height + subarea[0].y;
            var mid = center / 2;
            var dist = (center - mid) / 8;
            presetPos.x = Random.Range(subarea[0].x, subarea[1].width);
            presetPos.y = mid + dist;

            if (place) bb.GetComponent<Item>().Place(presetPos);

            bb.transform.parent = ItemLayer;
            bou.setVisible(false);
        }
        else
        {
            // Any other type returns before mood handling, so bb is not activated.
            return;
        }


        // Earlier mood objects are deactivated and hidden, this one is registered and restarted
        // with ApplyMood as its callback, and then ApplyMood runs with no object.
        var mood = bb.GetComponent<Mood>();
        if(mood != null)
        {
            foreach (var item in MoodList)
            {
                var m = item.Value.GetComponent<Mood>();
                m.gameObject.SetActive(false);
                m.Hide();
            }

            MoodList.Add(bou, bb);
            mood.gameObject.SetActive(true);
            mood.Restart(ApplyMood);
            ApplyMood();
        }

        // Activated last, after parenting and positioning.
        bb.SetActive(true);
    }

    public void took(GameObject bb)
    {
        if (bb == null) return;

        var bou = bb.GetComponent<BelviRen.Bou>();
        var mood = bou.GetComponent<Mood>();
        if(mood !=null)
        {
            // The previous mood is looked up and restarted while bou is still in MoodList;
            // GetLastMoodAfter skips it by key, and bou is removed afterwards.
            mood.Clear();
            var mb = GetLastMoodAfter(bou);
            if(mb != null)
            {
                mb.Value.Value.GetComponent<Mood>().Restart(ApplyMood);
            }

            if (mood.mood != 4)
                ApplyMood();

            mood.Remove();
            MoodList.Remove(bou);
        }

        // Only removing the shown scenario switches to the newest other scenario, or to none, and
        // stops the State.
        if (bou.type == BelviRen.BouType.Scenario)
        {
            if (bou == CurrentScenario)
            {
                var last = GetLastAfter(bb);
                if (last != null)
                {
                    var s = last.GetComponent<Scenario>();
                    s.Show(state, true);
                    CurrentScenario = s;
                }
                else CurrentScenario = null;

                if (FindObjectOfType<State>() != null)
                {
                    Debug.Log("WAAAAAAAAAAAAAAAAAAAAAAA");
                    FindObjectOfType<State>().stop();
                }
                bou.GetComponent<Scenario>().Remove(true);
            }
            else
            {
                Debug.Log("teste");
                bou.Remove(true);
            }
        }
        else if (bou.type == BelviRen.BouType.State)
        {
            // The fallback is looked up before Remove. state takes the newest other State's value,
            // or 0, and is then pushed to the shown scenario.
            var last = GetLastAfter(bb);

            state = 0;
            if (last != null)
            {
                var s = last.GetComponent<BelviRen.State>();
                if (s != null) state = s.value;
            }

            bou.Remove(true);
            if (CurrentScenario) CurrentScenario.state = state;
        }
        else if (bou.type == BelviRen.BouType.Weather)
        {
            var last = GetLastAfter(bb);
            bou.Remove(true);
            // Reactivates the newest other weather, which placed had deactivated.
            if (last != null) last.SetActive(true);
        }
        else
        {
            // Entities, items and any other types are removed with false.
            bou.Remove(false);
        }
    }

    /// <summary>
    /// Works only when wall has exactly four BoxCollider2D; otherwise nothing changes. Example with
    /// area x -8, width 16, y -5, height 10: a 8, b 24, top 5, bot 15. Wall 0 sits at 0 with size
    /// (24, 5), wall 1 sits at y -11.5, and walls 2 and 3 sit at x ±12 with size (8, 35), all
    /// relative to wall's transform.
    /// </summary>
    private void UpdateWall()
    {
        float a = Mathf.Abs(area.x);
        float b = a + Mathf.Abs(area.width);

        var top = Mathf.Abs(area.y);
        var bot = top + Mathf.Abs(area.height);

        var walls = wall.GetComponents<BoxCollider2D>();

        if(walls.Length == 4)
        {
            walls[0].offset = new Vector3(0, 0);
            walls[0].size = new Vector3(b, top);

            walls[1].offset = new Vector3(0, -top+1-bot/2);
            walls[1].size = new Vector3(b, top);


            walls[2].offset = new Vector3(-b/2, 0);
            walls[2].size = new Vector3(a, top+bot*2);

            walls[3].offset = new Vector3(b/2, 0);
            walls[3].size = new Vector3(a, top + bot * 2);
        }
        
    }

    /// <summary>
    /// Draws one open polyline. It runs around the outer rectangle, zig-zags through the three
    /// inner quarter edges from right to left, and then steps to a horizontal line at bot * 1.5.
    /// With bot 5, that line is at 7.5, and the vertical jump from (a, bot) is drawn too.
    /// </summary>
    private void UpdateDebugArea()
    {
        float a = area.x;
        float b = a + area.width;

        var top = area.y;
        var bot = top + area.height;


        var points = new Vector3[]
        {

            new Vector3(a, top), new Vector3(b, top), new Vector3(b, bot), new Vector3(a, bot),
            new Vector3(a, top), new Vector3(subarea[3].x, top), new Vector3(subarea[3].x, bot), new Vector3(subarea[2].x, bot),
            new Vector3(subarea[2].x, top), new Vector3(subarea[1].x, top), new Vector3(subarea[1].x, bot),new Vector3(a, bot),
            new Vector3(a, bot+bot/2),  new Vector3(b, bot+bot/2)
        }; ;

        DebugLineRenderer.positionCount = points.Length;
        DebugLineRenderer.SetPositions(points);
    }

    /// <summary>
    /// The width is written only when it changed. The inner lines come from subarea, so they keep
    /// Start's quarters even while area is edited.
    /// </summary>
    void Update()
    {
        DebugArea.SetActive(ShowDebugArea);

        if(ShowDebugArea)
        {
            if (DebugLineRenderer.startWidth != DebugLineWidth)
            {
                DebugLineRenderer.startWidth = DebugLineWidth;
                DebugLineRenderer.endWidth = DebugLineRenderer.startWidth;
            }
            UpdateWall();
            UpdateDebugArea();
        }
    }

    /// <summary>
    /// With no layer given, scans active descendants and empties only those tagged Layer; a given
    /// layer without that tag is left alone. Children are deactivated first because Destroy takes
    /// effect at the end of the frame. Afterwards the mood list, default mood, scenario and state
    /// are reset.
    /// </summary>
    public void Clear(Transform layer = null)
    {
        Transform[] layers = null;

        if(layer == null)
        layers = GetComponentsInChildren<Transform>();
        else
        layers = new Transform[] { layer }; 
        foreach (var item in layers)
        {
            if (item == transform) continue;
            if (!item.CompareTag("Layer")) continue;

            // Passing true includes inactive children, such as weather that placed deactivated.
            var transforms = item.GetComponentsInChildren<Transform>(true);
            foreach (var T in transforms)
            {
                if (T == item) continue;

                T.gameObject.SetActive(false);
                Destroy(T.gameObject);

            }
        }
        MoodList.Clear();
        ApplyMood(null);
        CurrentScenario = null;
        state = 0;
    }
}
