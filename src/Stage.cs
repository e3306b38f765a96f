/*
 * Stage lays out pieces, each carrying a Bou component, on a rectangular play area and takes them
 * away again. placed sorts each piece by its BouType into one of six child layers found by index
 * in Start. It places entities and items at random spots inside the area and tracks the current
 * scenario, state value and mood in fields. took undoes this, falling back to the newest remaining
 * scenario, state or weather, or to the newest earlier mood. Start must run before placed, took or
 * the counting methods, because it builds TypeToLayer, MoodList and the four subareas they read;
 * mood changes reach the Bouppeteer only through ApplyMood.
 */
using System.Collections.Generic;
using UnityEngine;
using BelviRen;
using UnityEngine.UI;

public class Stage : MonoBehaviour
{
    /// <summary>
    /// Each subarea is one vertical quarter of area, taken left to right; its width field holds the
    /// right edge's x and its height field the top edge's y, not sizes, and CountBousByArea and
    /// placed read them that way.
    /// </summary>
    [HideInInspector]
    public Rect[] subarea = new Rect[4];
    /// <summary>
    /// Play area in world units with x, y as its bottom-left corner; Start derives the subareas
    /// from it once, while the wall and debug outline reread it each frame the debug view is on.
    /// </summary>
    public Rect area;
    public Bouppeteer bouppeteer;
    public GameObject wall;

    /// <summary>
    /// Built in Start; Animal, Protagonist and Antagonist share the entity layer and Object and
    /// Instrument share the item layer, so one layer can hold several types, and the scenery front
    /// layer has no type of its own.
    /// </summary>
    [HideInInspector]
    public Dictionary<BelviRen.BouType, Transform> TypeToLayer;

    Transform StateLayer;
    Transform ScenarioLayer;
    Transform EntityLayer;
    Transform ItemLayer;
    Transform SceneryFrontLayer;
    Transform WeatherLayer;
    Transform ReactiveLayer;

    BelviRen.Scenario CurrentScenario;

    /// <summary>
    /// State value of the latest placed State piece, 0 when none remains; it is handed to scenarios
    /// when shown and whenever it changes.
    /// </summary>
    int state;

    //for Debug
    LineRenderer DebugLineRenderer;
    public Material DebugLineMaterial;

    [Range(0.02f, 0.2f)]
    public float DebugLineWidth = 0.02f;

    public bool ShowDebugArea;
    GameObject DebugArea;

    /// <summary>
    /// Mood last given to ApplyMood; it starts as the stage's own GameObject, so the first call
    /// with any other object reaches the Bouppeteer.
    /// </summary>
    GameObject currentMood;
    /// <summary>
    /// Mood pieces now on the stage, keyed by their Bou; Dictionary.Add in placed throws if the
    /// same piece is placed twice without took in between.
    /// </summary>
    Dictionary<Bou, GameObject> MoodList;
    // Start is called before the first frame update

    void Start()
    {
        currentMood = this.gameObject;
        currentMood.AddComponent<BelviRen.Mood>();

        #region type to layer mapping
        TypeToLayer = new Dictionary<BelviRen.BouType, Transform>();
        // Layers are taken by child index, so the stage's first six children must be, in order:
        // scenario, entity, item, scenery front, weather, state; GetChild throws if there are
        // fewer.
        ScenarioLayer = this.transform.GetChild(0);
        TypeToLayer.Add(BelviRen.BouType.Scenario, ScenarioLayer);
        EntityLayer = this.transform.GetChild(1);
        TypeToLayer.Add(BelviRen.BouType.Animal, EntityLayer);
        TypeToLayer.Add(BelviRen.BouType.Protagonist, EntityLayer);
        TypeToLayer.Add(BelviRen.BouType.Antagonist, EntityLayer);
        ItemLayer = this.transform.GetChild(2);
        TypeToLayer.Add(BelviRen.BouType.Object, ItemLayer);
        TypeToLayer.Add(BelviRen.BouType.Instrument, ItemLayer);
        SceneryFrontLayer = this.transform.GetChild(3);
        WeatherLayer = this.transform.GetChild(4);
        TypeToLayer.Add(BelviRen.BouType.Weather, WeatherLayer);
        StateLayer = this.transform.GetChild(5);
        TypeToLayer.Add(BelviRen.BouType.State, StateLayer);
        #endregion

        MoodList = new Dictionary<Bou, GameObject>();

        //init subarea array with value of area border
        float Half = area.width / 2;
        // Example: area x -8, width 16 gives Half 8, quarter 4 and subareas spanning -8..-4,
        // -4..0, 0..4 and 4..8, each from area's bottom to its top.
        float quarter = Half / 2;
        subarea[0] = new Rect(area.x, area.y, area.x + quarter, area.y + area.height);
        subarea[1] = new Rect(area.x + quarter, area.y, area.x + Half, area.y + area.height);
        subarea[2] = new Rect(area.x + Half, area.y, area.x + Half + quarter, area.y + area.height);
        subarea[3] = new Rect(area.x + Half + quarter, area.y, area.x + area.width, area.y + area.height);

        //for debug
        DebugArea = new GameObject("DebugArea");
        DebugArea.name = "ScenarioArea";
        // The renderer draws one open polyline in world space; UpdateDebugArea fills its points
        // and Update sets its width.
        DebugLineRenderer = DebugArea.AddComponent<LineRenderer>();
        DebugLineRenderer.sortingLayerName = "Entity";
        DebugLineRenderer.sortingOrder = -1;
        DebugLineRenderer.loop = false;
        DebugLineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        DebugLineRenderer.receiveShadows = false;
        DebugLineRenderer.material = DebugLineMaterial;
        DebugLineRenderer.useWorldSpace = true;

        // Running both once here sets the wall colliders even if the debug view stays off, since
        // Update recomputes them only while it is on.
        UpdateWall();
        UpdateDebugArea();
    }

    /*
     * 현재 무드 기준 이전까지만 범위내 최근 무드
     */
    public KeyValuePair<Bou, GameObject>? GetLastMoodAfter(Bou last)
    {
        // Returns null when no moods are stored or when last is the only key.
        if (MoodList.Count == 0)
        {
            return null;
        }
        Bou selected = null;
        // The first key other than last seeds the choice with no date test; each later key
        // replaces it only if created before last and after the current choice, so when the seed
        // is older than last the result is the newest mood older than last.
        foreach (KeyValuePair<Bou, GameObject> item in MoodList)
        {
            //set first of candidate
            if (selected == null && item.Key != last)
            {
                selected = item.Key;
                continue;
            }
            Bou candy = item.Key;
            if (candy.createdOn < last.createdOn && candy.createdOn > selected.createdOn)
            {
                selected = candy;
            }
        }
        return selected != null ? (KeyValuePair<Bou, GameObject>?)new KeyValuePair<Bou, GameObject>(selected, MoodList[selected]) : null;
    }

    /*
     * 현재 오브젝트 기준 이전까지만 범위내 최근 오브젝트
     */
    public GameObject GetLastAfter(GameObject like)
    {
        if (like == null)
        {
            return null;
        }

        Bou selected = null;
        Bou l = like.GetComponent<Bou>();

        if (l == null)
        {
            return null;
        }
        // The layer lookup sits outside the try, so a type with no layer throws
        // KeyNotFoundException instead of returning null.
        Transform layer = TypeToLayer[l.type];

        try
        {
            // Keeps the child with the greatest createdOn among all children of like's layer
            // except like, whatever its type and whether or not it is older than like; an
            // exception during the scan, such as reading createdOn from a child without a Bou,
            // returns null.
            for (int i = 0; i < layer.childCount; i++)
            {
                GameObject child = layer.GetChild(i).gameObject;
                Bou block = child.GetComponent<Bou>();
                if (child == like)
                {
                    continue;
                }
                //set first of candidate
                if (selected == null || (block.createdOn > selected.createdOn))
                {
                    selected = block;
                }
            }
            return selected == null ? null : selected.gameObject;
        }
        catch
        {
            return null;
        }
    }
    public int[] CountBousByArea(BouType type, Bou except = null)
    {
        // A Bou counts in the first subarea whose x range holds its x, so one exactly on a shared
        // border goes to the lower index (x -4 with borders at -4 and 0 counts in subarea 0) and
        // one outside area counts nowhere.
        int[] result = new int[this.subarea.Length];
        Transform layer = TypeToLayer[type];
        for (int i = 0; i < layer.childCount; i++)
        {
            Bou t = layer.GetChild(i).GetComponent<Bou>();
            if (except == null || except != t)
            {
                // The type check matters because a layer can hold other types, e.g. Animal and
                // Protagonist share the entity layer.
                if (t.type == type)
                {
                    for (int x = 0; x < this.subarea.Length; x++)
                    {
                        if (t.x >= this.subarea[x].x && t.x <= this.subarea[x].width)
                        {
                            result[x]++;
                            break;
                        }
                    }
                }
            }
        }
        return result;
    }
    public int CountBous(BouType type, Bou except = null)
    {
        int result = 0;
        Transform layer = TypeToLayer[type];
        for (int i = 0; i < layer.childCount; i++)
        {
            Bou t = layer.GetChild(i).GetComponent<Bou>();
            if (except != null && except == t)
            {
                continue;
            }

            // Same type filter as CountBousByArea, but totals the whole layer regardless of
            // position.
            if (t.type == type)
            {
                result++;
            }
        }
        return result;
    }

    /// <summary>
    /// With no argument a fresh GameObject with a default Mood is made, which never equals
    /// currentMood, so the Bouppeteer always receives it; placed, took and Clear reset the mood
    /// this way, and Mood.Restart gets this method as its callback.
    /// </summary>
    public void ApplyMood(GameObject moo = null, bool interval = false)
    {
        if (moo == null)
        {
            moo = new GameObject("new mood");
            moo.AddComponent<BelviRen.Mood>();
        }
        if (moo != currentMood)
        {
            //set to other values
            bouppeteer.ApplyMood(moo);
        }
        currentMood = moo;
    }

    /// <summary>
    /// Scenario, State and Weather are tested before isEntity and isItem; a piece matching none
    /// returns early, so it is neither activated nor handled as a mood.
    /// </summary>
    public void placed(GameObject bb)
    {
        if (bb == null)
        {
            return;
        }
        Vector3 ppos = new Vector3(0, 0, 1);

        BelviRen.Bou bou = bb.GetComponent<BelviRen.Bou>();

        #region scenario
        if (bou.type == BelviRen.BouType.Scenario)
        {
            BelviRen.Scenario scenario = bou.GetComponent<BelviRen.Scenario>();
            scenario.gameObject.SetActive(true);
            scenario.BackLayer = this.ScenarioLayer;
            scenario.FrontLayer = this.SceneryFrontLayer;
            // The new scenario is shown with the current state before the previous one is hidden;
            // the scenario object itself is not reparented here.
            scenario.Show(state);
            if (CurrentScenario != null)
            {
                CurrentScenario.Hide();
            }
            CurrentScenario = scenario;
        }
        #endregion
        #region state
        else if (bou.type == BelviRen.BouType.State)
        {
            BelviRen.State s = bou.GetComponent<BelviRen.State>();
            if (s != null)
            {
                state = s.value;
                // Moving the piece under the state layer lets GetLastAfter in took find it as a
                // fallback later.
                s.transform.parent = StateLayer;
                if (CurrentScenario)
                {
                    CurrentScenario.state = state;
                }
            }
        }
        #endregion
        #region weather
        else if (bou.type == BelviRen.BouType.Weather)
        {
            bb.transform.parent = WeatherLayer;
            // Every other weather child is deactivated, leaving only the newest visible; took
            // reactivates the next newest.
            if (WeatherLayer.childCount > 0)
            {
                for (int i = 0; i < WeatherLayer.childCount; i++)
                {
                    Transform c = WeatherLayer.GetChild(i);
                    GameObject temp = c.gameObject;
                    if (c.gameObject != bb)
                    {
                        temp.SetActive(false);
                    }
                }
            }
        }
        #endregion
        #region entity(Animal, Protagonist, Antagonist)
        else if (bou.isEntity)
        {
            ppos = new Vector3(0, 0, 1);


            //각 할당 범위내에서 랜덤 생성
            float bottom = subarea[0].y;
            // top comes from the height field, which holds the upper edge; x ranges over the whole
            // area, and Protagonists go to the bottom edge, Animals to the top edge and
            // Antagonists midway.
            float top = subarea[0].height;
            float middle = (bottom + top) / 2;
            float selectedXPos = Random.Range(subarea[0].x, subarea[3].width);
            ppos.x = selectedXPos;

            if (bou.type == BelviRen.BouType.Protagonist)
            {
                ppos.y = bottom;
            }
            else if (bou.type == BelviRen.BouType.Animal)
            {
                ppos.y = top;
            }
            else if (bou.type == BelviRen.BouType.Antagonist)
            {
                //set center
                ppos.y = middle;
            }

            bb.transform.SetPositionAndRotation(ppos, Quaternion.identity);
            bb.transform.parent = EntityLayer;
            bou.setVisible(true);
        }
        #endregion
        #region item(Object, Instrument)
        else if (bou.isItem)
        {
            //wall
            ppos = new Vector3(0, 0, 1);

            // top adds the subarea's y to its stored upper edge; example: area y 0, height 8 gives
            // top 8, middle 4, wallback 0.5, so items sit at y 4.5, with x drawn from the left
            // half of the area.
            float top = subarea[0].height + subarea[0].y;
            float middle = top / 2;
            float wallback = (top - middle) / 8;

            float selectedXPos = Random.Range(subarea[0].x, subarea[1].width);

            ppos.x = selectedXPos;
            ppos.y = middle + wallback;

            bb.transform.SetPositionAndRotation(ppos, Quaternion.identity);
            bb.transform.parent = ItemLayer;
            bou.setVisible(false);
        }
        #endregion
        else
        {
            return;
        }
        #region mood(Mood)
        BelviRen.Mood m = bb.GetComponent<BelviRen.Mood>();
        if (m != null)
        {
            // Earlier moods are hidden but stay in MoodList so took can fall back to them.
            foreach (KeyValuePair<Bou, GameObject> i in MoodList)
            {
                i.Value.GetComponent<BelviRen.Mood>().Hide();
            }
            MoodList.Add(bou, bb);

            //Mood는 매번 초기화
            m.Restart(ApplyMood, false);

            // After the new mood restarts with ApplyMood as its callback, the stage is reset to a
            // fresh default mood.
            ApplyMood();
        }
        #endregion
        // Activation comes last, after layer, position and visibility are set.
        bb.SetActive(true);
    }

    public void took(GameObject bb)
    {
        if (bb == null)
        {
            return;
        }
        Debug.Log("TOOK " + bb.GetComponent<BelviRen.Bou>().title);
        Bou block = bb.GetComponent<Bou>();

        BelviRen.Mood m = block.GetComponent<BelviRen.Mood>();
        if (m != null)
        {
            // The mood is cleared, the newest earlier mood restarted and the stage reset before
            // the piece leaves MoodList; GetLastMoodAfter copes with it still being there because
            // it skips block itself.
            m.Clear();

            //move to backward
            KeyValuePair<Bou, GameObject>? DimMood = GetLastMoodAfter(block);
            if (DimMood != null)
            {
                //Mood는 매번 초기화
                ((KeyValuePair<Bou, GameObject>)DimMood).Value.GetComponent<BelviRen.Mood>().Restart(ApplyMood, false);
            }
            ApplyMood();

            m.Remove();

            MoodList.Remove(block);
        }
        
        if (block.type == BelviRen.BouType.Scenario)
        {
            //cur scenario
            if (block == CurrentScenario)
            {
                //last scenario
                GameObject old = GetLastAfter(bb);
                // When the current scenario leaves, the newest other piece in the scenario layer
                // becomes current and is shown with the current state; with none left
                // CurrentScenario becomes null.
                if (old != null)
                {
                    BelviRen.Scenario previous = old.GetComponent<BelviRen.Scenario>();
                    previous.Show(state);
                    CurrentScenario = previous;
                }
                else
                {
                    CurrentScenario = null;
                }
                BelviRen.Scenario scenario = block.GetComponent<BelviRen.Scenario>();
                scenario.Remove();
            }
            else
            {
                block.Remove();
            }
        }
        else if (block.type == BelviRen.BouType.State)
        {
            // The fallback is looked up before Remove while the layer still holds the piece, which
            // GetLastAfter skips; state drops to 0 when no other State remains.
            GameObject old = GetLastAfter(bb);
            state = 0;
            if (old != null)
            {
                BelviRen.State s = old.GetComponent<BelviRen.State>();
                if (s != null)
                {
                    state = s.value;
                }
            }
            block.Remove();
            if (CurrentScenario)
            {
                CurrentScenario.state = state;
            }
        }
        else if (block.type == BelviRen.BouType.Weather)
        {
            // The newest other weather, hidden when this one was placed, is reactivated after
            // removal.
            GameObject old = GetLastAfter(bb);
            block.Remove();
            if (old != null)
            {
                old.SetActive(true);
            }
        }
        else
        {
            block.Remove(false);
        }
    }

    /// <summary>
    /// Example: area x -8, width 16, y -4, height 8 gives handNail 8, handFoot 24, headNail 4,
    /// headFoot 12; collider 0 is 24 by 4 at the origin, collider 1 the same size at y -9,
    /// colliders 2 and 3 are 8 by 28 at x -12 and 12.
    /// </summary>
    void UpdateWall()
    {
        float handNail = Mathf.Abs(area.x);
        float handFoot = handNail + Mathf.Abs(area.width);
        float headNail = Mathf.Abs(area.y);
        float headFoot = headNail + Mathf.Abs(area.height);
        //xy
        BoxCollider2D[] BCs = wall.GetComponents<BoxCollider2D>();
        // Nothing changes unless the wall carries exactly four BoxCollider2D components, and their
        // roles follow the order GetComponents returns them in.
        if (BCs.Length == 4)
        {
            BCs[0].offset = new Vector3(0, 0);
            BCs[0].size = new Vector3(handFoot, headNail);
            BCs[1].offset = new Vector3(0, (-headNail + 1) - headFoot / 2);
            BCs[1].size = new Vector3(handFoot, headNail);
            BCs[2].offset = new Vector3(-handFoot / 2, 0);
            BCs[2].size = new Vector3(handNail, headNail + headFoot * 2);
            BCs[3].offset = new Vector3(handFoot / 2, 0);
            BCs[3].size = new Vector3(handNail, headNail + headFoot * 2);
        }
    }
    void UpdateDebugArea()
    {
        float xx = area.x;
        float xxx = xx + area.width;
        float yy = area.y;
        float yyy = yy + area.height;

        // The points trace area's outline back to its bottom-left corner, zigzag through the three
        // inner subarea borders from right to left, end at the top-left corner and add a
        // horizontal line at one and a half times the top's y (top 4 puts it at 6); the borders
        // come from Start, so editing area during play moves only the outline.
        Vector3[] positions = {
            new Vector3(xx, yy),
            new Vector3(xxx, yy),
            new Vector3(xxx, yyy),
            new Vector3(xx, yyy),
            new Vector3(xx, yy), //origin point
            new Vector3(subarea[3].x, yy),
            new Vector3(subarea[3].x, yyy),
            new Vector3(subarea[2].x, yyy),
            new Vector3(subarea[2].x, yy),
            new Vector3(subarea[1].x, yy),
            new Vector3(subarea[1].x, yyy),
            new Vector3(xx, yyy),
            new Vector3(xx, yyy + yyy / 2),
            new Vector3(xxx, yyy + yyy / 2),
        };

        DebugLineRenderer.positionCount = positions.Length;
        DebugLineRenderer.SetPositions(positions);
    }

    // Update is called once per frame
    void Update()
    {
        DebugArea.SetActive(ShowDebugArea);
        if (ShowDebugArea)
        {
            // The width is written only when the Inspector value differs, and both ends get the
            // same width.
            if (DebugLineRenderer.startWidth != DebugLineWidth)
            {
                DebugLineRenderer.startWidth = DebugLineWidth;
                DebugLineRenderer.endWidth = DebugLineRenderer.startWidth;
            }

            // Redrawn every frame while shown, so Inspector edits to area update the wall and
            // outline.
            UpdateWall();
            UpdateDebugArea();
        }
    }

    /// <summary>
    /// Without a layer, every active transform under the stage is checked; with one, only that
    /// transform. Either way only transforms tagged Layer are emptied, and the tagged transform
    /// itself stays.
    /// </summary>
    public void Clear(Transform layer = null)
    {
        Transform[] ts = null;
        if (layer == null)
        {
            ts = this.GetComponentsInChildren<Transform>();
        }
        else
        {
            ts = new[] { layer };
        }
        foreach (Transform child in ts)
        {
            if (child == this.transform)
            {
                continue;
            }
            if (child.CompareTag("Layer"))
            {
                // Inactive descendants are included, so hidden moods and weathers are destroyed
                // too.
                Transform[] ttts = child.GetComponentsInChildren<Transform>(true);
                foreach (Transform tt in ttts)
                {
                    if (tt == child)
                    {
                        continue;
                    }
                    // Deactivating first makes the objects vanish at once, since Destroy takes
                    // effect only at the end of the frame.
                    tt.gameObject.SetActive(false);
                    Destroy(tt.gameObject);
                }
            }
        }
        // The bookkeeping resets whichever layer was cleared: moods, current scenario and state go
        // back to empty, and a fresh default mood is sent to the Bouppeteer.
        MoodList.Clear();
        ApplyMood();
        CurrentScenario = null;
        state = 0;
    }
}
