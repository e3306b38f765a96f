/*
 * Places Bou objects on a stage that is split into six child layers, and undoes each placement
 * when the object is taken. placed sorts an object by its type: a scenario or a weather replaces
 * the visible one, a State sets the shared state value that the current scenario receives, and
 * entities and items get a random spot inside area. took reverses this, falling back to the newest
 * remaining object on the same layer through GetLastAfter. Objects carrying a Mood are tracked in
 * MoodList, and ApplyMood forwards mood changes to bouppeteer. Start must run before any other
 * method, because it builds TypeToLayer, subarea, MoodList and the debug line renderer.
 */
using System.Collections.Generic;
using UnityEngine;
using BelviRen;
using UnityEngine.UI;

public class Stage2 : MonoBehaviour
{
    /// <summary>
    /// Four equal vertical strips of area, from left to right. Each Rect's width and height fields
    /// hold the right and top edges, not sizes, and CountBousByArea, placed and UpdateDebugArea all
    /// read them that way.
    /// </summary>
    [HideInInspector]
    public Rect[] subarea = new Rect[4];

    public Rect area;
    public Bouppeteer2 bouppeteer;
    public GameObject wall;

    /// <summary>
    /// Maps a BouType to the layer that holds objects of that type. SceneryFront has no entry, and
    /// looking up any type without an entry throws KeyNotFoundException.
    /// </summary>
    [HideInInspector]
    public Dictionary<BouType, Transform> TypeToLayer;
    Transform StateLayer;
    Transform ScenarioLayer;
    Transform EntityLayer;
    Transform ItemLayer;
    Transform SceneryFrontLayer;
    Transform WeatherLayer;

    Scenario CurrentScenario;
    /// <summary>
    /// State value from the newest placed State. It is 0 when none is placed, and it is pushed into
    /// CurrentScenario whenever it changes.
    /// </summary>
    int state = 0;

    [Range(0.02f, 0.2f)] public float DebugLineWidth = 0.02f;
    LineRenderer DebugLineRenderer;
    public Material DebugLineMaterial;
    public bool ShowDebugArea = false;
    GameObject DebugArea;

    private GameObject currentMood;
    Dictionary<Bou, GameObject> MoodList;
    void Start()
    {
        // The stage's own object starts as the current mood, so the first ApplyMood with any other
        // object forwards to bouppeteer.
        currentMood = this.gameObject;
        currentMood.AddComponent<Mood>();

        TypeToLayer = new Dictionary<BouType, Transform>();
        
        // The layers are taken by child index, so the stage's first six children must stay in the
        // order scenario, entity, item, scenery front, weather, state.
        ScenarioLayer = transform.GetChild(0);
        TypeToLayer.Add(BouType.Scenario, ScenarioLayer);

        EntityLayer = transform.GetChild(1);
        TypeToLayer.Add(BouType.Animal, EntityLayer);
        TypeToLayer.Add(BouType.Protagonist, EntityLayer);
        TypeToLayer.Add(BouType.Antagonist, EntityLayer);
        
        ItemLayer = transform.GetChild(2);
        TypeToLayer.Add(BouType.Object, ItemLayer);
        TypeToLayer.Add(BouType.Instrument, ItemLayer);
        
        SceneryFrontLayer = transform.GetChild(3);
        
        WeatherLayer = transform.GetChild(4);
        TypeToLayer.Add(BouType.Weather, WeatherLayer);

        StateLayer = transform.GetChild(5);
        TypeToLayer.Add(BouType.State, StateLayer);
        
        MoodList = new Dictionary<Bou, GameObject>();
    

        // Example: with area x -8 and width 16, half is 8 and quarter is 4, so the strips span
        // -8..-4, -4..0, 0..4 and 4..8.
        float halfWidth = area.width/2f;
        float quarterWidth = halfWidth / 2f;
        subarea[0] = new Rect(
            area.x, 
            area.y,
            area.x + quarterWidth, 
            area.y + area.height
        );
        subarea[1] = new Rect(
            area.x + quarterWidth, 
            area.y, 
            area.x + halfWidth, 
            area.y + area.height
        );
        subarea[2] = new Rect(
            area.x + halfWidth, 
            area.y, 
            area.x + halfWidth + quarterWidth, 
            area.y + area.height
        );
        subarea[3] = new Rect(
            area.x + halfWidth + quarterWidth, 
            area.y, 
            area.x + area.width, 
            area.y + area.height
        );

        // The outline object is not parented to the stage, and useWorldSpace means its points are
        // world coordinates.
        DebugArea = new GameObject("k");
        DebugArea.name = "ScenarioArea";
        DebugLineRenderer = DebugArea.AddComponent<LineRenderer>();
        DebugLineRenderer.sortingLayerName = "Entity";
        DebugLineRenderer.sortingOrder = -1;
        DebugLineRenderer.loop = false;
        DebugLineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        DebugLineRenderer.receiveShadows = false;
        DebugLineRenderer.material = DebugLineMaterial;
        DebugLineRenderer.useWorldSpace = true;

        UpdateWall();
        UpdateDebugArea();
    }

    /// <summary>
    /// Returns the MoodList entry to restore once last goes away. The first key other than last
    /// becomes the seed, and a later key replaces it only when it is older than last and newer than
    /// the seed. For example, in order A(1), B(5), C(3) with last = C, the seed A stays because B
    /// is not older than 3. Returns null when the list is empty or holds only last.
    /// </summary>
    public KeyValuePair<Bou, GameObject>? GetLastMoodAfter(Bou last)
    {
        if (MoodList.Count == 0) return null;

        Bou selected = null;
        foreach (KeyValuePair<Bou, GameObject> mood in MoodList)
        {
            // Once selected is set, the key equal to last also reaches this comparison; it is never
            // picked because its createdOn is not less than its own.
            if (selected == null && mood.Key != last)
            {
                selected = mood.Key;
            }
            else
            {
                Bou candidate = mood.Key;
                if (candidate.createdOn < last.createdOn && candidate.createdOn > selected.createdOn)
                {
                    selected = mood.Key;
                }
            }
        }

        if(selected != null)
        {
            return new KeyValuePair<Bou, GameObject>(selected, MoodList[selected]);
        }

        return null;
    }

    /// <summary>
    /// Finds the newest other Bou on the layer mapped to like's type. On the shared entity and item
    /// layers, the result can be of a different type than like.
    /// </summary>
    public GameObject GetLastAfter(GameObject like)
    {
        if (like == null) return null;

        Bou selected = null;

        Bou bob = like.GetComponent<Bou>();
        if (bob == null) return null;
        Transform layer = TypeToLayer[bob.type];
        try
        {
            for (int i = 0; i < layer.childCount; i++)
            {
                GameObject child = layer.GetChild(i).gameObject;
                Bou candidate = child.GetComponent<Bou>();

                if (child == like) continue;

                // Picks the newest other child on the same layer. A child without a Bou makes
                // candidate null, and the catch then turns the whole lookup into null.
                if (selected == null || (candidate.createdOn > selected.createdOn))
                {
                    selected = candidate;
                }
            }

            return selected == null ? null : selected.gameObject;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Counts Bous of exactly this type per strip by their x. A Bou on a shared edge, such as x =
    /// -4 in the example above, goes to the lower strip because of the break. A Bou outside every
    /// strip is not counted. Every child of the layer must carry a Bou, or bob.type throws.
    /// </summary>
    public int[] CountBousByArea(BouType type, Bou except = null) 
    { 
        int[] total = new int[subarea.Length];
        Transform layer = TypeToLayer[type];
            
        for (int i = 0; i < layer.childCount; i++)
        {

            Bou bob = layer.GetChild(i).GetComponent<Bou>();

            if (except != null && except == bob) continue;
            // Entity and item layers hold several types, so the type is checked here as well as
            // through the layer lookup.
            if (bob.type != type) continue;

            for (int j= 0; j < subarea.Length; j++)
            {
                if(bob.x >= subarea[j].x && bob.x <= subarea[j].width)
                {
                    total[j]++;
                    break;
                }
            }
        }

        return total;
    }

    /// <summary>
    /// Same filter as CountBousByArea, without the split into strips.
    /// </summary>
    public int CountBous(BouType type, Bou except = null) 
    { 
        int total = 0;
        Transform layer = TypeToLayer[type];
            
        for (int i = 0; i < layer.childCount; i++)
        {

            Bou bob = layer.GetChild(i).GetComponent<Bou>();

            if (except != null && except == bob) continue;
            if (bob.type != type) continue;

            total++;
        }

        return total;
    }
    

    /// <summary>
    /// With no argument, a fresh object with an empty Mood is made. Because it never equals
    /// currentMood, a null call always reaches bouppeteer, which resets the displayed mood.
    /// </summary>
    public void ApplyMood(GameObject moo = null, bool interval = false)
    {
        if (moo == null)
        {   
            moo = new GameObject("l");
            moo.AddComponent<Mood>();
        }

        if(moo != currentMood){
            bouppeteer.ApplyMood(moo);
        } 

        currentMood = moo;
    }

    public void placed(GameObject bb, bool place = true)
    {
        if (bb == null) return;
        Bou bob = bb.GetComponent<Bou>();

        // A new scenario is shown with the current state before the previous one is hidden.
        if (bob.type == BouType.Scenario)
        {
            Scenario scenario = bob.GetComponent<Scenario>();
            scenario.gameObject.SetActive(true);

            scenario.BackLayer = ScenarioLayer;
            scenario.FrontLayer = SceneryFrontLayer;

            scenario.Show(state, true);

            if (CurrentScenario != null)
            {
                CurrentScenario.Hide(true);
            }
            CurrentScenario = scenario;
        }
        else if (bob.type == BouType.State)
        {
            State s = bob.GetComponent<State>();

            if (s != null)
            {
                state = s.value;
                // State objects are kept on StateLayer so that took can find the next newest one
                // through GetLastAfter.
                s.transform.parent = StateLayer;

                if(CurrentScenario){
                    CurrentScenario.state = state;
                }
            }
        }
        else if (bob.type == BouType.Weather)
        {
            // Only one weather stays active: after parenting, every other child of WeatherLayer is
            // deactivated. took reactivates the newest remaining one.
            bb.transform.parent = WeatherLayer;
            if (WeatherLayer.childCount > 0)
            {
                for (int i = 0; i < WeatherLayer.childCount; i++)
                {
                    Transform z = WeatherLayer.GetChild(i);
                    GameObject w = z.gameObject;
                    if (z.gameObject == bb) continue;

                    w.SetActive(false);
                }
            }
        }
        else if (bob.isEntity)
        {
            Vector3 pos = new Vector3(0, 0, 1);
            // The y value comes from the strip's stored edges. Protagonists stand at the bottom
            // edge, animals at the top edge, and antagonists midway. Example: y -4 and top 2 give
            // a midpoint of -1. Other entity types keep y 0.
            float totalHeight = subarea[0].y;
            float targetHeight = subarea[0].height;
            float halfTarget = (totalHeight + targetHeight) / 2f;
            // x ranges over the whole area, from the left edge of strip 0 to the right edge of
            // strip 3.
            float spawnPos = UnityEngine.Random.Range(subarea[0].x, subarea[3].width);

            pos.x = spawnPos;

            if (bob.type == BouType.Protagonist)
            {
                pos.y = totalHeight;
            }
            else if (bob.type == BouType.Animal)
            {
                pos.y = targetHeight;
            }
            else if (bob.type == BouType.Antagonist)
            {
                pos.y = halfTarget;
            }
            
            bb.transform.SetPositionAndRotation(pos, Quaternion.identity);
            bb.transform.parent = EntityLayer;
            bob.setVisible(true);
        }
        else if (bob.isItem)
        {
            Vector3 pos = new Vector3(0, 0, 1);

            // y ends up at 9/16 of the top edge. Example: a top of 8 gives a half of 4 and an
            // offset of 0.5, so y is 4.5. x stays in the left half, within strips 0 and 1.
            float yTotal = subarea[0].height + subarea[0].y; 

            float halfPoint = yTotal / 2f;
            float offset = (yTotal - halfPoint) / 8f;

            float spawnPos = UnityEngine.Random.Range(subarea[0].x, subarea[1].width);


            pos.x = spawnPos;
            pos.y = halfPoint + offset;


            // With place false, Item.Place is skipped and the computed position is not used.
            if (place) {
                bb.GetComponent<Item>().Place(pos);
            }

            bb.transform.parent = ItemLayer;
            bob.setVisible(false);
        }
        else
        {
            // Types that match no branch are left untouched: no mood tracking and no activation.
            return;
        }

        Mood mood = bb.GetComponent<Mood>();
        if (mood != null)
        {
            // Earlier moods are hidden so that only the newest runs. Add throws if the same Bou is
            // placed twice without being taken first.
            foreach (KeyValuePair<Bou, GameObject> _mood in MoodList)
            {
                _mood.Value.GetComponent<Mood>().Hide();
            }

            MoodList.Add(bob, bb);
            // Restart receives ApplyMood as its callback, and the displayed mood is then reset to
            // a blank one.
            mood.Restart(ApplyMood, false);

            ApplyMood(null);
        }
        
        bb.SetActive(true);
    }

    public void took(GameObject bb)
    {
        if (bb == null) return;
        Debug.Log("TOOK " + bb.GetComponent<Bou>().title);
        Bou bob = bb.GetComponent<Bou>();

        // bob is still in MoodList here, so GetLastMoodAfter can skip it. It is removed only after
        // the earlier mood has been restarted.
        Mood mood = bob.GetComponent<Mood>();
        if (mood != null)
        {
            mood.Clear();

            KeyValuePair<Bou, GameObject>? lastMood = GetLastMoodAfter(bob);

            if (lastMood != null)
            {
                lastMood?.Value.GetComponent<Mood>().Restart(ApplyMood, false);
            }

            ApplyMood(null);

            mood.Remove();
            MoodList.Remove(bob);
        }



        if (bob.type == BouType.Scenario)
        {
            if (bob == CurrentScenario)
            {
                // The fallback scenario is shown before the taken one is removed. If none remains,
                // there is no current scenario.
                GameObject bobb = GetLastAfter(bb);
                if (bobb != null)
                {
                    Scenario bb_scenario = bobb.GetComponent<Scenario>();
                    bb_scenario.Show(state, true);
                    CurrentScenario = bb_scenario;
                }
                else
                {
                    CurrentScenario = null;
                }

                // The fallback has already been shown at this point. If none remains,
                // CurrentScenario stays null.
                bob.GetComponent<Scenario>().Remove(true);
            }
            else
            {
                bob.Remove(true);
            }                        
        }
        else if (bob.type == BouType.State)
        {
            GameObject bobb = GetLastAfter(bb);
            // Resets to 0, then takes the value of the newest other State. The result is pushed to
            // the scenario after the taken State is removed.
            state = 0;
            if (bobb != null)
            {
                State bb_state = bobb.GetComponent<State>();
                if (bb_state != null)
                {
                    state = bb_state.value;
                }
            }

            bob.Remove(true);

            if(CurrentScenario){
                CurrentScenario.state = state;
            }
        }
        else if (bob.type == BouType.Weather)
        {
            GameObject bb_weather = GetLastAfter(bb);
            bob.Remove(true);
            if (bb_weather != null)
            {
                bb_weather.SetActive(true);
            }
        }
        else
        {
            bob.Remove(false);
        }
    }

    /// <summary>
    /// Acts only when the wall has exactly four BoxCollider2D components; otherwise it leaves them
    /// untouched. Absolute values keep every size positive. Example: area (-8,-4,16,8) gives x1 8,
    /// w2 24, y1 4 and h2 12, so colliders 0 and 1 are 24 by 4, the second at y offset -9, and the
    /// side colliders are 8 by 28 at x offsets ±12. Offsets are relative to the wall object.
    /// </summary>
    void UpdateWall()
    {
        float x1 = Mathf.Abs(area.x);
        float w2 = x1 + Mathf.Abs(area.width);
        float y1 = Mathf.Abs(area.y);
        float h2 = y1 + Mathf.Abs(area.height);

        BoxCollider2D[] cols = wall.GetComponents<BoxCollider2D>();
        if (cols.Length == 4)
        {

            cols[0].offset = new Vector3(0, 0);
            cols[0].size = new Vector3(w2, y1);

            cols[1].offset = new Vector3(0, (-y1) + 1f - (h2 / 2f));
            cols[1].size = new Vector3(w2, y1);

            cols[2].offset = new Vector3(-w2 / 2f, 0);
            cols[2].size = new Vector3(x1, y1 + (h2 * 2f));

            cols[3].offset = new Vector3(w2 / 2f, 0);
            cols[3].size = new Vector3(x1, y1 + (h2 * 2f));
        }

    }

    void UpdateDebugArea() {
        float x1 = area.x;
        float x3 = x1 + area.width;
        float y1 = area.y;
        float y3 = y1 + area.height;
        
        // loop is off, so the point order traces the outer rectangle, then zigzags up and down
        // through the strip dividers, then draws one line above the area at 1.5 times y3.
        Vector3[] points = new Vector3[] {
            new Vector3(x1, y1),
            new Vector3(x3, y1),
            new Vector3(x3, y3),
            new Vector3(x1, y3),
            new Vector3(x1, y1),
            new Vector3(subarea[3].x, y1),
            new Vector3(subarea[3].x, y3),
            new Vector3(subarea[2].x, y3),
            new Vector3(subarea[2].x, y1),
            new Vector3(subarea[1].x, y1),
            new Vector3(subarea[1].x, y3),
            new Vector3(x1, y3),
            new Vector3(x1, y3 + y3/2),
            new Vector3(x3, y3 + y3/2),
        };
        
        DebugLineRenderer.positionCount = points.Length ;
        DebugLineRenderer.SetPositions(points);
    }

    void Update()
    {        
        // Runs every frame, so toggling ShowDebugArea in the inspector takes effect immediately.
        DebugArea.SetActive(ShowDebugArea);

        if(ShowDebugArea) {
            if (DebugLineRenderer.startWidth != DebugLineWidth) {
                DebugLineRenderer.startWidth = DebugLineWidth;
                DebugLineRenderer.endWidth = DebugLineRenderer.startWidth;
            }

            // Walls and outline are rebuilt from area only while the outline is shown. subarea is
            // set only in Start, so the dividers keep their Start values.
            UpdateWall();
            UpdateDebugArea();
        }

    }

    /// <summary>
    /// With no argument, clears every descendant tagged "Layer"; a given layer is cleared only if
    /// it has that tag. GetComponentsInChildren with true also reaches inactive and nested objects.
    /// </summary>
    public void Clear(Transform layer = null)
    {
        Transform[] childs = null;
        if (layer == null)
        {
            childs = GetComponentsInChildren<Transform>();
        }
        else
        {
            childs = new Transform[] { layer };
        }

        foreach (Transform t in childs)
        {
            if (t == transform) continue;
            if (!t.CompareTag("Layer")) continue;

            Transform[] entities = t.GetComponentsInChildren<Transform>(true);

            for(int i = 0; i < entities.Length; i++)
            {
                Transform e = entities[i];
                if (e == t) continue;

                // Destroy takes effect at the end of the frame, so objects are deactivated first
                // to hide them at once.
                e.gameObject.SetActive(false);
                Destroy(e.gameObject);
            }
        }

        // After the objects are gone, mood, scenario and state return to the values of an empty
        // stage.
        MoodList.Clear();
        ApplyMood(null);

        CurrentScenario = null;
        state = 0;
    }   
}
