// Native part of the DlibDotNet replacement: hands images to Debian's dlib (frontal face detector, shape predictor).
#include <dlib/image_processing.h>
#include <dlib/image_processing/frontal_face_detector.h>

using namespace dlib;

extern "C" {

array2d<rgb_pixel>* array2d_rgb_new(const unsigned char* rgb, long width, long height)
{
    auto image = new array2d<rgb_pixel>(height, width);
    for (long y = 0; y < height; y++)
        for (long x = 0; x < width; x++, rgb += 3)
            (*image)[y][x] = rgb_pixel(rgb[0], rgb[1], rgb[2]);
    return image;
}

void array2d_rgb_delete(array2d<rgb_pixel>* image) { delete image; }

frontal_face_detector* frontal_face_detector_new() { return new frontal_face_detector(get_frontal_face_detector()); }

void frontal_face_detector_delete(frontal_face_detector* detector) { delete detector; }

// Writes left, top, right, bottom of up to max faces; returns how many dlib found.
int frontal_face_detector_operator(frontal_face_detector* detector, array2d<rgb_pixel>* image, long* ltrb, int max)
{
    std::vector<rectangle> faces = (*detector)(*image);
    for (int i = 0; i < (int)faces.size() && i < max; i++)
    {
        ltrb[4 * i] = faces[i].left(); ltrb[4 * i + 1] = faces[i].top();
        ltrb[4 * i + 2] = faces[i].right(); ltrb[4 * i + 3] = faces[i].bottom();
    }
    return (int)faces.size();
}

// Null when the file cannot be read as a shape predictor.
shape_predictor* shape_predictor_deserialize(const char* path)
{
    auto predictor = new shape_predictor();
    try { deserialize(path) >> *predictor; }
    catch (std::exception&) { delete predictor; return nullptr; }
    return predictor;
}

void shape_predictor_delete(shape_predictor* predictor) { delete predictor; }

// Writes x, y of up to max parts; returns how many parts the predictor gives.
int shape_predictor_detect(shape_predictor* predictor, array2d<rgb_pixel>* image,
                           long left, long top, long right, long bottom, long* xy, int max)
{
    full_object_detection shape = (*predictor)(*image, rectangle(left, top, right, bottom));
    for (int i = 0; i < (int)shape.num_parts() && i < max; i++)
    {
        xy[2 * i] = shape.part(i).x();
        xy[2 * i + 1] = shape.part(i).y();
    }
    return (int)shape.num_parts();
}

}
