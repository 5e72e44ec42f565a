// Stand-in for the White Knuckle game's terminals: a computer the player walks up to (OS_Computer_Interface)
// and the operating system that takes the player's camera over and pulls the player to the terminal's stand point
// while it activates (OS_Manager); deactivating gives the camera back.
using System.Collections;
using UnityEngine;

public class OS_Computer_Interface : MonoBehaviour
{
    public Transform playerPosition;
    private OS_Manager os;

    private void Awake() => os = GetComponentInChildren<OS_Manager>(true);

    public void ActivateComputer()
    {
        if (os == null || OS_Manager.inUse) return;
        OS_Manager.activeComputer = os;
        OS_Manager.inUse = true;
        os.StartCoroutine(os.ActivateComputer());
    }

    public void DeactivateComputer()
    {
        if (OS_Manager.activeComputer == os) OS_Manager.activeComputer = null;
        OS_Manager.inUse = false;
        if (os != null) os.ReturnCamera();
    }
}

public class OS_Manager : MonoBehaviour
{
    public static OS_Manager activeComputer;
    public static bool inUse;
    public float pullTime = 0.25f;
    private Transform camHome;
    private Vector3 camLocalPos;
    private Quaternion camLocalRot;

    // Moves the player to the terminal's stand point and turns them to face it.
    public IEnumerator ActivateComputer()
    {
        OS_Computer_Interface computer = GetComponentInParent<OS_Computer_Interface>();
        ENT_Player player = ENT_Player.playerObject;
        if (computer == null || player == null) yield break;
        Transform cam = player.cam.transform;
        camHome = cam.parent;
        camLocalPos = cam.localPosition;
        camLocalRot = cam.localRotation;
        cam.SetParent(null, true);
        Vector3 start = player.transform.position;
        for (float t = 0f; t < pullTime; t += Time.deltaTime)
        {
            player.transform.position = Vector3.Lerp(start, computer.playerPosition.position, t / pullTime);
            yield return null;
        }
        player.transform.position = computer.playerPosition.position;
        player.transform.rotation = computer.playerPosition.rotation;
    }

    // The player's camera goes back where the takeover took it from.
    public void ReturnCamera()
    {
        ENT_Player player = ENT_Player.playerObject;
        if (camHome == null || player == null) return;
        Transform cam = player.cam.transform;
        cam.SetParent(camHome, false);
        cam.localPosition = camLocalPos;
        cam.localRotation = camLocalRot;
        camHome = null;
    }
}
