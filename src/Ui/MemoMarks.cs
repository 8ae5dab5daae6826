/*
 * Keeps one marker object for each of the local player's three memo slots that holds a position.
 * It checks those slots every half second and replaces a slot's marker only when its position
 * changes or disappears. One object carries this component: Create makes it and Destroy removes
 * it, along with the markers and the shared template they are cloned from.
 */
using System.Collections.Generic;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Ui;

/// <summary>Keeps a beacon shaft at every saveable warp portal point.</summary>
public class MemoMarks : MonoBehaviour
{
    private static MemoMarks? _instance;

    public static void Create() {
        if (_instance) {
            return;
        }
        var go = new GameObject("RagnarokJobs_MemoMarks");
        Object.DontDestroyOnLoad(go);
        _instance = go.AddComponent<MemoMarks>();
    }

    public static void Destroy() {
        if (!_instance) {
            return;
        }
        _instance.Clear();
        if (_instance._template) {
            Object.Destroy(_instance._template);
        }
        Object.Destroy(_instance.gameObject);
        _instance = null;
    }

    /// <summary>
    /// Keyed by slot number; the stored position tells a moved memo from an unchanged one.
    /// </summary>
    private readonly Dictionary<int, (GameObject go, Vector3 pos)> _marks = [];
    private GameObject? _template;

    private float _next;

    private void Clear()
    {
        foreach (var entry in _marks.Values) {
            if (entry.go) {
                Object.Destroy(entry.go);
            }
        }
        _marks.Clear();
    }

    private void Update()
    {
        if (Time.time < _next) {
            return;
        }
        // Polls twice a second instead of every frame.
        _next = Time.time + 0.5f;

        var player = Player.m_localPlayer;
        if (!player) {
            // With no local player, every marker is removed.
            Clear();
            return;
        }
        for (int i = 1; i <= 3; i++) {
            bool has = WarpPortalWindow.TryGetMemo(player, i, out Vector3 pos);
            _marks.TryGetValue(i, out var existing);
            // An unchanged slot keeps its marker; otherwise the old one goes and a fresh clone is
            // placed if the slot has a position.
            if (has && existing.go && existing.pos == pos)
            {
                continue;
            }
            if (existing.go) {
                Object.Destroy(existing.go);
            }
            _marks.Remove(i);
            if (has)
            {
                if (!_template) {
                    _template = AcolyteVisuals.BuildMemoMark();
                }
                var mark = Object.Instantiate(_template, pos, Quaternion.identity);
                mark.SetActive(true);
                _marks[i] = (mark, pos);
            }
        }
    }
}
