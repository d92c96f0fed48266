// Stand-in for the native library LorrovexDT.dll that DelaunayTetrahedralization imports.
// It takes the point coordinates, computes their Delaunay tetrahedralization with Debian's
// TetGen (libtet) and hands back the vertex and neighbour arrays that the module reads.
#include <tetgen.h>
#include <vector>

static const int OLDNONBR = 20000020; // no neighbour, as DelaunayTetrahedralization reads it

static std::vector<double> xs, ys, zs;
// Slots 0..3: the four vertex indices of each tetrahedron; slot 4+j: the tetrahedron opposite
// its vertex j, or OLDNONBR.
static std::vector<int> output[8];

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

// Returns the tetrahedron count and fills the eight slots; no tetrahedra where TetGen finds
// none (fewer than four points, or all of them coplanar).
int CreateDT(void *slots[8])
{
    tetgenio in, out;
    int n = (int)xs.size();
    in.numberofpoints = n;
    in.pointlist = new REAL[3 * n];
    for (int i = 0; i < n; i++) {
        in.pointlist[3 * i] = xs[i];
        in.pointlist[3 * i + 1] = ys[i];
        in.pointlist[3 * i + 2] = zs[i];
    }
    int count = 0;
    try {
        tetrahedralize((char *)"Qn", &in, &out);
        count = out.numberoftetrahedra;
    } catch (int) {
    }
    for (int k = 0; k < 8; k++) output[k].resize(count);
    for (int i = 0; i < count; i++) {
        for (int j = 0; j < 4; j++) {
            output[j][i] = out.tetrahedronlist[4 * i + j];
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
