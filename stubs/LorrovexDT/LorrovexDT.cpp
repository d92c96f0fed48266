// Stand-in for the native library LorrovexDT.dll that DelaunayTetrahedralization imports.
// It takes the point coordinates, computes their Delaunay tetrahedralization with Debian's
// TetGen (libtet) and hands back the vertex and neighbour arrays that the module reads.
#include <tetgen.h>
#include <algorithm>
#include <vector>

static const int OLDNONBR = 20000020; // no neighbour, as DelaunayTetrahedralization reads it

static std::vector<double> xs, ys, zs;
// Slots 0..3: the four vertex indices of each tetrahedron; slot 4+j: the tetrahedron opposite
// its vertex j, or OLDNONBR.
static std::vector<int> output[8];

// Whether the n points span a tetrahedron, decided as TetGen decides it: a bounding box flat in
// some axis is coplanar, else exactinit and the exact orient3d tell. Point i is the first that
// differs from point 0; point j is off their line when some corner of the bounding box is off
// the plane through the three; a point k off that plane spans a tetrahedron.
static bool SpansTetrahedron(REAL *p, int n)
{
    if (n < 4) return false;
    REAL box[2][3];
    for (int a = 0; a < 3; a++) {
        box[0][a] = box[1][a] = p[a];
        for (int i = 1; i < n; i++) {
            box[0][a] = std::min(box[0][a], p[3 * i + a]);
            box[1][a] = std::max(box[1][a], p[3 * i + a]);
        }
        if (box[1][a] - box[0][a] <= 0) return false;
    }
    exactinit(0, 0, 0, box[1][0] - box[0][0], box[1][1] - box[0][1], box[1][2] - box[0][2]);
    int i = 1, j, k;
    while (i < n && p[3 * i] == p[0] && p[3 * i + 1] == p[1] && p[3 * i + 2] == p[2]) i++;
    for (j = i + 1; j < n; j++) {
        for (k = 0; k < 8; k++) {
            REAL corner[3] = { box[k & 1][0], box[(k >> 1) & 1][1], box[k >> 2][2] };
            if (orient3d(p, p + 3 * i, p + 3 * j, corner) != 0) break;
        }
        if (k < 8) break;
    }
    for (k = j + 1; k < n; k++)
        if (orient3d(p, p + 3 * i, p + 3 * j, p + 3 * k) != 0) return true;
    return false;
}

extern "C" {

void CreateDTPassParametrInputSize(int size)
{
    xs.resize(size);
    ys.resize(size);
    zs.resize(size);
}

void MakeInput(double *x) { xs.assign(x, x + xs.size()); }
void ImportY(double *y) { ys.assign(y, y + ys.size()); }
void ImportZ(double *z) { zs.assign(z, z + zs.size()); }

// Returns the tetrahedron count and fills the eight slots. Points that span no tetrahedron
// (fewer than four, or all in one line or plane) give 0 and empty slots without reaching TetGen,
// which crashes on them.
int CreateDT(void *slots[8])
{
    tetgenio in, out;
    int n = (int)xs.size();
    in.numberofpoints = n;
    in.pointlist = new REAL[3 * n];
    // TetGen drops repeated points and numbers its output points anew; each keeps the input
    // index given here as its marker.
    in.pointmarkerlist = new int[n];
    for (int i = 0; i < n; i++) {
        in.pointlist[3 * i] = xs[i];
        in.pointlist[3 * i + 1] = ys[i];
        in.pointlist[3 * i + 2] = zs[i];
        in.pointmarkerlist[i] = i;
    }
    int count = 0;
    try {
        if (SpansTetrahedron(in.pointlist, n)) tetrahedralize((char *)"Qn", &in, &out);
        count = out.numberoftetrahedra;
    } catch (int) {
    }
    for (int k = 0; k < 8; k++) output[k].resize(count);
    for (int i = 0; i < count; i++) {
        for (int j = 0; j < 4; j++) {
            output[j][i] = out.pointmarkerlist[out.tetrahedronlist[4 * i + j]];
            int neighbour = out.neighborlist[4 * i + j];
            output[4 + j][i] = neighbour < 0 ? OLDNONBR : neighbour;
        }
    }
    for (int k = 0; k < 8; k++) slots[k] = output[k].data();
    return count;
}

void DestroyOutput()
{
    for (int k = 0; k < 8; k++) std::vector<int>().swap(output[k]);
}

}
