/*
 * Keeps the camera at a fixed offset above and behind ZoneView's player, easing toward that point
 * each LateUpdate at a fixed pitch.
 */
using UnityEngine;

/// <summary>Камера изометрии: сверху под 45°, центр на игроке. Подвесьте на Main Camera.</summary>
public class CameraRig : MonoBehaviour
{
    [Tooltip("Объект с ZoneView; пусто — найдётся автоматически")]
    public ZoneView zone;
    [Tooltip("Высота камеры над игроком, в юнитах сцены")]
    public float height = 55f;
    [Tooltip("Отступ назад по Z; для взгляда под 45° должен быть равен Height")]
    public float back = 55f;
    [Tooltip("Плавность: больше — резче")]
    public float smooth = 8f;
    public float pitch = 45f;

    void LateUpdate()
    {
        if (zone == null)
            zone = FindObjectOfType<ZoneView>();
        if (zone == null || !zone.HasPlayer)
            return;

        var target = zone.PlayerWorld + new Vector3(0f, height, -back);
        // Frame-rate-independent easing: smooth 8 at 60 fps gives k ≈ 1 − e^(−0.133) ≈ 0.125,
        // about an eighth of the gap per frame.
        var k = 1f - Mathf.Exp(-smooth * Time.deltaTime);
        transform.position = Vector3.Lerp(transform.position, target, k);
        transform.rotation = Quaternion.Euler(pitch, 0f, 0f);
    }
}
